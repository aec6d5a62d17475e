/*
 * Tests how channel object references in templates are resolved against a PostgreSQL test
 * database. SaveChannelAsync writes or overwrites a channel row and returns its id. Each test then
 * builds a reference to that id and resolves it through ReplaceAsync, which routes every call
 * through the same parser and registry. The tests cover output name, path and URL, how the web
 * base URL is chosen from the Settings distribution tables, and reuse of earlier results outside
 * the publishing context.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CALLATIA.Structure.Shared.BasicTypes;
using Npgsql;
using syntax.DbFx;

namespace CALLATIA.ClipGenerator.Engine.Tests
{
    /// <summary>Object references read from the channel table of the test database (see tests/run.sh).</summary>
    public class ObjectReferenceTests
    {
        /// <summary>
        /// Distribution set 3 maps to target 8, which has its own webBaseUrl. Set 4 maps to target
        /// 9, which has no entry under distributionTargets, so the default URL is expected for it.
        /// </summary>
        private const string Settings = @"{ ""defaultWebBaseUrl"": ""https://default.example"", ""distributionTargetIdByDistributionSetId"": { ""3"": 8, ""4"": 9 },
                                           ""distributionTargets"": { ""8"": { ""webBaseUrl"": ""https://www.example.org/"" } } }";

        /// <summary>
        /// Static, so all test instances share one data source. The environment variable overrides
        /// the local connection string.
        /// </summary>
        private static readonly NpgsqlDataSource DataSource = NpgsqlDataSource.Create(Environment.GetEnvironmentVariable("CALLATIA_TEST_DB") ?? "Host=localhost;Username=callatia;Password=callatia;Database=callatia_test");
        private readonly DataSourceRegistry registry = new DataSourceRegistry(DataSource, "callatia");
        private readonly VariablesParser parser = Caller.Parser(Settings);

        private static async Task<string> SaveChannelAsync(string outputPath, string outputName, string id = null)
        {
            // A random 10-digit id keeps rows from separate runs apart. Passing an id overwrites
            // that row instead.
            id ??= Random.Shared.NextInt64(1_000_000_000, 9_999_999_999).ToString();
            // The upsert lets a second call with the same id change outputPath and outputName,
            // which the caching test relies on.
            await using var command = DataSource.CreateCommand(@"INSERT INTO callatia.""channel"" (""id"", ""outputPath"", ""outputName"") VALUES ($1, $2, $3)
                                                                 ON CONFLICT (""id"") DO UPDATE SET ""outputPath"" = $2, ""outputName"" = $3");
            // The parameters are positional, so they must be added in $1, $2, $3 order.
            command.Parameters.Add(new NpgsqlParameter { Value = id });
            command.Parameters.Add(new NpgsqlParameter { Value = outputPath });
            command.Parameters.Add(new NpgsqlParameter { Value = outputName });
            await command.ExecuteNonQueryAsync();
            return id;
        }

        private Task<string> ReplaceAsync(string template, Channel channel = null, callContext context = callContext.Editor)
        {
            // A null channel becomes an empty Channel. The default Editor context is one of the
            // contexts in which earlier results are reused.
            return parser.ReplaceObjectReferencesAsync(channel ?? new Channel(), context, template, registry);
        }

        [Fact]
        public async Task ReferencesGiveTheChannelsOutputNamePathAndUrl()
        {
            string id = await SaveChannelAsync("news/sports", "index.html");
            string reference = "__CALLATIA-REF:1§OBJ|CHANNEL§ID|" + id;

            // Here output-url|relative is expected to join path and name with one slash. URL
            // encoding of the channel name turns spaces into + and & into %26.
            Assert.Equal("index.html news/sports news/sports/index.html News & Sports News+%26+Sports",
                await ReplaceAsync($"{reference}§output-name__ {reference}§output-path__ {reference}§output-url|relative__ {reference}§cname__ __CALLATIA-REF:1§OBJ|CHANNEL§PROPERTY|CNAME§encode|url__"));
            // The PROPERTY|ONAME reference is expected to stay in the output unchanged. The base64
            // CNAME is taken from the channel passed in here.
            Assert.Equal("__CALLATIA-REF:1§OBJ|CHANNEL§PROPERTY|ONAME__ index.html TcO8bGxlcg==",
                await ReplaceAsync($"__CALLATIA-REF:1§OBJ|CHANNEL§PROPERTY|ONAME__ {reference}§output-name__ __CALLATIA-REF:1§OBJ|CHANNEL§PROPERTY|CNAME§encode|base64__", new Channel { ChannelName = "Müller" }));
        }

        /// <summary>
        /// The rows are checked in order of precedence. An explicit target id is used first, then
        /// the channel's own distribution set, then an inherited set. Set 4 falls back to the
        /// default URL, and with none of these the result is empty.
        /// </summary>
        [Theory]
        [InlineData(8, 0, 0, "https://www.example.org/news/index.html")]
        [InlineData(0, 3, 0, "https://www.example.org/news/index.html")]
        [InlineData(0, 0, 3, "https://www.example.org/news/index.html")]
        [InlineData(0, 4, 0, "https://default.example/news/index.html")]
        [InlineData(0, 0, 0, "")]
        public async Task OutputUrlsComeFromTheDistributionTarget(int distributionTargetID, int distributionSet, int inheritedDistributionSet, string expected)
        {
            string id = await SaveChannelAsync("news", "index.html");
            var channel = new Channel { DistributionTargetID = distributionTargetID };
            // A zero in the data row means no set is added.
            if (distributionSet > 0) channel.DistributionSets.Add(distributionSet);
            if (inheritedDistributionSet > 0) channel.Inheritance.DistributionSets.Add(inheritedDistributionSet);

            Assert.Equal(expected, await ReplaceAsync($"__CALLATIA-REF:1§OBJ|CHANNEL§ID|{id}§output-url__", channel));
        }

        [Fact]
        public async Task ReferencesAreCachedOutsideThePublishingContext()
        {
            string id = await SaveChannelAsync("old", "old.html");
            string template = $"__CALLATIA-REF:1§OBJ|CHANNEL§ID|{id}§output-name__";
            Assert.Equal("old.html", await ReplaceAsync(template));

            await SaveChannelAsync("new", "new.html", id);
            // Still returns old.html: in the Editor context the earlier result is reused even
            // though the row has changed.
            Assert.Equal("old.html", await ReplaceAsync(template));
            // The publishing context reads the row again and sees the update.
            Assert.Equal("new.html", await ReplaceAsync(template, context: callContext.publishing));
            // Generated ids have 10 digits, so id 12345 matches no row created by these tests and
            // resolves to an empty string.
            Assert.Equal(string.Empty, await ReplaceAsync("__CALLATIA-REF:1§OBJ|CHANNEL§ID|12345§output-path__", context: callContext.publishing));
        }
    }
}
