/*
 * Checks the statistics logged when a clip's data is fetched. The test class registers itself as a
 * Serilog sink and keeps only "Logging stats" events. StatsEngine keeps the status of the normal
 * item fetch but attaches fabricated request, response and retry details. Rendering a clip should
 * then log one DataAcquisition summary plus one DataAcquisitionDetail per try, all sharing one ID.
 * When CollectStats is false, nothing should be logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALLATIA.Structure.Shared.BasicTypes;
using CALLATIA.Structure.Shared.Clips;
using RenderTemplate;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using syntax.Net.Web;

namespace CALLATIA.ClipGenerator.Engine.Tests
{
    /// <summary>
    /// Implementing ILogEventSink lets the test pass itself to WriteTo.Sink and collect events
    /// directly.
    /// </summary>
    public class StatisticsTests : ILogEventSink
    {
        private readonly List<LogEvent> events = new List<LogEvent>();

        void ILogEventSink.Emit(LogEvent logEvent)
        {
            // Filtering on the template prefix keeps unrelated log output out of the assertions.
            if (logEvent.MessageTemplate.Text.StartsWith("Logging stats")) events.Add(logEvent);
        }

        /// <summary>
        /// One type implements all three interfaces, so it can serve as the result detail, the
        /// error log and a single logged error.
        /// </summary>
        private class Detail : IWebClientResultDetail, IWebClientResultErrorLog, IWebClientResultError
        {
            public WebClientRequest Request { get; set; }
            public WebClientResponse Response { get; set; }
            public IWebClientResultErrorLog ErrorLog { get; set; }
            public int Retries { get; set; }
            public IEnumerable<IWebClientResultError> Errors { get; set; }
            public int Try { get; set; }
            public WebClientException Exception { get; set; }
        }

        /// <summary>A data source whose fetch answers with the statistics of its web request.</summary>
        private class StatsEngine : ItemsEngine
        {
            public bool CollectStats { get; set; } = true;

            public StatsEngine() : base(Caller.Items("A"), "https://feed.example/items")
            {
            }

            /// <summary>
            /// Only the statistics are fabricated; the real status from the base fetch lets
            /// rendering continue as usual.
            /// </summary>
            public override async Task<IClipFetchResult> GetDataFeedAsync(IClipConfig clipConfiguration, clipPriority clipPriority, int getOffersCount)
            {
                // Stands for a failed first try that got a 503 response with the content "busy".
                var retry = new Detail
                {
                    Try = 1,
                    Request = new WebClientRequest(),
                    Response = new WebClientResponse { StatusCode = 503, Content = "busy" },
                    Exception = new WebClientException("Service Unavailable", 503)
                };
                // Retries = 1 in the ErrorLog is expected to show up as FetchRetries 1. Port 8443
                // shows up as RequestPort.
                return new ClipFetchResult
                {
                    Status = (await base.GetDataFeedAsync(clipConfiguration, clipPriority, getOffersCount)).Status,
                    CollectStats = CollectStats,
                    Detail = new Detail
                    {
                        Request = new WebClientRequest { Method = "GET", RequestUri = new Uri("https://feed.example:8443/items") },
                        Response = new WebClientResponse { StatusCode = 200, Content = "<items/>" },
                        ErrorLog = new Detail { Retries = 1, Errors = new[] { retry } }
                    }
                };
            }
        }

        private static object Property(LogEvent logEvent, string name)
        {
            // Throws if the property is missing or is not a scalar, which fails the test.
            return ((ScalarValue)logEvent.Properties[name]).Value;
        }

        [Fact]
        public async Task GetDataAsyncLogsTheDataAcquisitionAndEachTry()
        {
            // Replaces the global logger so the engine's log calls reach this sink. FromLogContext
            // adds properties pushed onto the log context.
            Log.Logger = new LoggerConfiguration().Enrich.FromLogContext().WriteTo.Sink(this).CreateLogger();
            var engine = Caller.Engine(new StatsEngine(), Caller.Configuration("__TITLE:1__"));

            await Caller.RenderAsync(engine, new Clip { ID = 5 });

            // The events are expected in this order: the summary, the detail for the final
            // response, then the detail for the retried try.
            Assert.Equal(new[] { "DataAcquisition", "DataAcquisitionDetail", "DataAcquisitionDetail" }, events.Select(e => Property(e, "Name")));
            Assert.Equal(("feed.example", 8443, 1), (Property(events[0], "RequestHost"), Property(events[0], "RequestPort"), Property(events[0], "FetchRetries")));
            // ClipID 5 comes from the Clip passed to RenderAsync.
            Assert.Equal((12, 5, (short)callContext.publishing), (Property(events[0], "ChannelID"), Property(events[0], "ClipID"), Property(events[0], "Context")));
            // All events share one ID, which ties the details to their summary.
            Assert.All(events, e => Assert.Equal(Property(events[0], "ID"), Property(e, "ID")));
            // The final try is RetryNr 0 and logs empty ResponseContent, even though the response
            // body was "<items/>".
            Assert.Equal((0, string.Empty), (Property(events[1], "RetryNr"), Property(events[1], "ResponseContent")));
            Assert.Equal((1, 503, "busy"), (Property(events[2], "RetryNr"), Property(events[2], "ExceptionStatusCode"), Property(events[2], "ResponseContent")));

            // Cleared so the second render is checked on its own.
            events.Clear();
            var quiet = Caller.Engine(new StatsEngine { CollectStats = false }, Caller.Configuration("__TITLE:1__"));
            await Caller.RenderAsync(quiet, new Clip());
            Assert.Empty(events);
        }
    }
}
