/*
 * Builds the pieces the engine tests share: a VariablesParser with German culture over settings
 * parsed from a JSON string, data items that carry only a TITLE, a render configuration whose
 * per-slot variables are extracted from a template, and engines created from that configuration.
 * Engine<T> wires the settings cache and the parser into an engine before calling its Create.
 * RenderAsync then renders a clip with the configuration the created engine holds. Channel gives
 * fixed IChannel values as plain settable properties.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CALLATIA.Cache.AppSettings.Backend;
using CALLATIA.Structure.Shared.BasicTypes;
using CALLATIA.Structure.Shared.Channels;
using CALLATIA.Structure.Shared.Engines;
using RenderTemplate;

namespace CALLATIA.ClipGenerator.Engine.Tests
{
    /// <summary>The clip generator's part, played as the example plays it.</summary>
    internal static class Caller
    {
        /// <summary>
        /// Output encoding falls back to UTF-8 when none is given; the culture is always de-DE,
        /// which is why the tests write numbers with a comma as decimal separator.
        /// </summary>
        public static VariablesParser Parser(string settingsJson = "{}", Encoding outputEncoding = null)
        {
            return new VariablesParser(outputEncoding ?? Encoding.UTF8, new CultureInfo("de-DE"), new JsonBackendAppSettingsCache(settingsJson));
        }

        /// <summary>
        /// Each title becomes one item with a single TITLE field, in the order given; no titles
        /// gives an empty list, which the tests use for a fetch that returns no data.
        /// </summary>
        public static List<DataItem> Items(params string[] titles)
        {
            return titles.Select(title => new DataItem { ["TITLE"] = title }).ToList();
        }

        /// <summary>
        /// The channel is fixed at name news and ID 12 with render process type 1 and source 2;
        /// dataDump sets the slot's DataDump flag.
        /// </summary>
        public static RenderTaskConfiguration Configuration(string template, bool dataDump = false)
        {
            var configuration = new RenderTaskConfiguration();
            configuration.ChannelProperties.Name = "news";
            configuration.ChannelProperties.ID = 12;
            configuration.ChannelProperties.Rendering.RenderProcessType = 1;
            configuration.ChannelProperties.Rendering.RenderProcessSource = 2;
            configuration.SlotProperties.Properties.DataDump = dataDump;
            // VariablesPerSlot is parsed from the same template the test later fills, so the
            // engine's slot variables match that template.
            configuration.TemplateProperties.VariablesPerSlot = VariablesParser.ExtractVariables(template, null, -1, new List<string>(), null, false).VariablesPerSlot;
            return configuration;
        }

        /// <summary>
        /// Create's result is cast back to T, so the cast throws InvalidCastException if Create
        /// hands back an engine of another type.
        /// </summary>
        public static T Engine<T>(T engine, RenderTaskConfiguration configuration, string settingsJson = "{}") where T : Engine
        {
            // The cache is assigned first because the parser on the next line reads
            // engine.AppSettingsCache.
            engine.AppSettingsCache = new JsonBackendAppSettingsCache(settingsJson);
            engine.VariablesParser = new VariablesParser(Encoding.UTF8, new CultureInfo("de-DE"), engine.AppSettingsCache);
            return (T)engine.Create(configuration);
        }

        /// <summary>
        /// The feed URL has a query with an ampersand, which the first render test uses to check
        /// that the result XML escapes it as &amp;amp;.
        /// </summary>
        public static ItemsEngine Engine(IList<DataItem> items, RenderTaskConfiguration configuration, string settingsJson = "{}")
        {
            return Engine(new ItemsEngine(items, "https://feed.example/items?a=1&b=2"), configuration, settingsJson);
        }

        /// <summary>
        /// Uses the engine's own RenderConfiguration, so the engine must have been created or given
        /// one first; the other leading arguments are the same for every test.
        /// </summary>
        public static Task<IEngineRenderResult> RenderAsync(IEngine engine, Clip clip, callContext context = callContext.publishing)
        {
            return engine.RenderAsync(engine.RenderConfiguration, 1, 0, default, null, context, clip);
        }
    }

    /// <summary>
    /// Its ID 12 matches the channel ID that Configuration sets, its name holds an ampersand, and
    /// its render result starts with HasContentChanged set to true.
    /// </summary>
    internal class Channel : IChannel
    {
        public int ID { get; set; } = 12;
        public string ChannelName { get; set; } = "News & Sports";
        public bool HasSubchannelSlots { get; set; }
        public int ChildAggregationMode { get; set; }
        public bool IsSubchannel { get; set; }
        public int DistributionTargetID { get; set; }
        public IList<int> DistributionSets { get; set; } = new List<int>();
        public ChannelInheritance Inheritance { get; set; } = new ChannelInheritance();
        public ChannelRenderResult RenderResult { get; set; } = new ChannelRenderResult { HasContentChanged = true };
        public string OutputName { get; set; }
        public string OutputPath { get; set; }
        public string ParentChannelOutputPath { get; set; }
        public string RootChannelOutputPath { get; set; }
        public string TreePath { get; set; }
    }
}
