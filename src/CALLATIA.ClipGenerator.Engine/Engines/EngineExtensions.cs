/*
 * Extension methods on IEngine that run one clip render and then merge its data into template
 * content. RenderAsync calls RenderClipAsync, which resets the engine's per-render fields, reads
 * settings and overrides, fetches through GetDataAsync, parses the feed and fills
 * clip.RenderResult. GetDataAsync wraps GetDataFeedAsync and writes fetch statistics as database
 * log records. ApplyDataAsync later takes template content and, through ReplaceVariablesAsync,
 * substitutes variables and expands data-dump slots into virtual slots. The engine instance is
 * shared mutable state: Clip, ClipDataList, NumResults and DataDumpExpandedVSlots set during the
 * render are read by the later methods, so the render must come before ApplyDataAsync on the same
 * engine.
 */
using CALLATIA.Cache.AppSettings;
using CALLATIA.Cache.AppSettings.Backend;
using CALLATIA.Structure.Shared.BasicTypes;
using CALLATIA.Structure.Shared.Clips;
using CALLATIA.Structure.Shared.Engines;
using CALLATIA.Structure.Shared.Rendering;
using Serilog;
using Serilog.Context;
using syntax;
using syntax.DbFx.Logging;
using syntax.Logging;
using syntax.Net.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CALLATIA.ClipGenerator.Engine
    {
    /// <summary>
    /// Clip extensions
    /// </summary>
    public static class EngineExtensions
        {
        /// <summary>
        /// Renders a clip
        /// </summary>
        /// <param name="engine"></param>
        /// <param name="clipRenderConfiguration">The clip renderconfiguration</param>
        /// <param name="slotNr">The slot nr for which the clip should be rendered. A multiclip clip renders all possible slots, so for them slotNr is also relevant</param>
        /// <param name="dataListItem">When a clip renders more than one slot, then every rendered slot needs an updated offset. This parameter determines which offset that slot should get</param>
        /// <param name="clipPriority">Transmits the Importnance-Parameter defined by the channel for the clip</param>
        /// <param name="multiclipRenderResult">A multiclip render result, so that single clips have access to the last request. This is so, because clips that need an assetID ref (like gallery appendix content filler) the ref is available</param>
        /// <param name="context">The context in which the render was called. For example this could be rendercontext</param>
        /// <param name="clip">The clip</param>
        public static async Task<IEngineRenderResult> RenderAsync(this IEngine engine, IClipRenderTaskConfiguration clipRenderConfiguration, int slotNr, int dataListItem, clipPriority clipPriority, IClipRenderResult multiclipRenderResult, callContext context, IClip<IClipConfig> clip)
            {
                // RenderClipAsync sets engine.Clip to this clip and returns its RenderResult, so
                // clip and engine end up sharing one result object, including after the catch path
                // has set NoData.
                clip.RenderResult = await engine.RenderClipAsync(clipRenderConfiguration, slotNr, dataListItem, clip, clipPriority, multiclipRenderResult, context);
            // ClipData is looked up by slotNr directly and is null when the list is missing or too
            // short, e.g. slotNr 2 with a two-item DataList gives null.
            return new EngineRenderResult()
                {
                    ClipRenderResult = clip.RenderResult,
                    ClipData = clip.RenderResult.DataList != null && clip.RenderResult.DataList.Count > slotNr ? clip.RenderResult.DataList[slotNr] : null
                };
            }
        /// <summary>
        /// Renders a clip
        /// </summary>
        /// <param name="engine"></param>
        /// <param name="clipRenderConfiguration">The clip renderconfiguration</param>
        /// <param name="slotNr">The slot nr for which the clip should be rendered. A multiclip clip renders all possible slots, so for them slotNr is also relevant</param>
        /// <param name="dataListItem">When a clip renders more than one slot, then every rendered slot needs an updated offset. This parameter determines which offset that slot should get</param>
        /// <param name="clipPriority">Transmits the Importnance-Parameter defined by the channel for the clip</param>
        /// <param name="multiclipRenderResult">A multiclip render result, so that single clips have access to the last request. This is so, because clips that need an assetID ref (like gallery appendix content filler) the ref is available</param>
        /// <param name="context">The context in which the render was called. For example this could be rendercontext</param>
        /// <param name="clip">The clip</param>
        public static async Task<IClipRenderResult> RenderClipAsync(this IEngine engine, IClipRenderTaskConfiguration clipRenderConfiguration, int slotNr, int dataListItem, IClip<IClipConfig> clip, clipPriority clipPriority, IClipRenderResult multiclipRenderResult, callContext context)
            {
            // Failures during setup, fetch or parse are logged in the catch and turn the status
            // into NoData; the partly filled result is still returned.
            try
                {
                // The engine is reused from render to render, so every field set here replaces the
                // state of the previous clip. GetOffersCount falls back to 1 when there is no clip
                // config or it carries no value.
                engine.Clip = clip;
                engine.ClipConfig = engine.Clip.ClipConfig;
                engine.Clip.RenderResult = new ClipRenderResult
                    {
                    GetOffersCount = engine.ClipConfig?.GetOffersCount ?? 1,
                    Status = clipStatus.Undefined
                    };
                // Output counters and raw request/response are cleared so a previous clip's values
                // cannot leak into this clip's counts or debug output.
                engine.ClipDataList = null;
                engine.NumResults = 0;
                engine.NumOffers = 0;
                engine.Request = string.Empty;
                engine.Response = string.Empty;
                // The parameter is used only for RenderOptions; every later read goes through
                // engine.RenderConfiguration instead.
                engine.RenderOptions = clipRenderConfiguration?.ChannelProperties?.Rendering?.RenderOptions;

                // Cleared here and checked just before the fetch; code run in between may set it
                // to skip fetching.
                engine.SkipGetData = false;
                // A fresh dictionary, so ApplyDataAsync and ReplaceVariablesAsync see only the
                // virtual slots expanded for this render.
                engine.DataDumpExpandedVSlots = new Dictionary<Int32, string>();
                engine.CustomerID = engine.AppSettingsCache.Get<Int32>("customerID");
                engine.DebugLevel = engine.AppSettingsCache.Get<Int32>("debugLevel");
                // Fallback fetch size that GetDataAsync uses for a data-dump slot when neither the
                // slot's DataDumpCount nor GetOffersCount gives a usable value.
                engine.DataDumpCount = 100000;
                // Runs after the resets and before engine.RenderConfiguration is dereferenced
                // below.
                engine.InitEngine();
                engine.ChannelName = engine.RenderConfiguration.ChannelProperties.Name;
                engine.SlotNr = slotNr;
                engine.Context = context;
                // Interface holds a numeric id that is converted to look up its name; an empty
                // Interface gives an empty name, while a non-numeric id or a missing key throws
                // and ends in NoData.
                engine.InterfaceName = string.IsNullOrEmpty(engine.Clip.Interface) ? string.Empty : (await engine.AppSettingsCache.GetDictionaryAsync<Int32, String>("interfaceNameById"))[Convert.ToInt32(engine.Clip.Interface)];
                // The lookup goes interface id, then service id, then the "serviceName" key; both
                // ids must be non-empty, otherwise the name stays empty.
                engine.ServiceName = string.IsNullOrEmpty(engine.Clip.Service) || string.IsNullOrEmpty(engine.Clip.Interface) ? string.Empty : (await engine.AppSettingsCache.GetDictionaryAsync<String, String, String, String>("serviceProperties"))[engine.Clip.Interface][engine.Clip.Service]["serviceName"];

                engine.IsSlotDataDump = engine.RenderConfiguration.SlotProperties.Properties.DataDump;
                engine.DataDumpSkipMode = engine.RenderConfiguration.SlotProperties.Properties.DataDumpSkipMode;
                // The && keeps ApplyClipOverridesAsync from running when there are no overrides;
                // IsOverridden is true only when that call reports true.
                engine.Clip.IsOverridden = engine.RenderConfiguration.ClipProperties?.ClipOverrides != null && await engine.ApplyClipOverridesAsync(engine.RenderConfiguration.ClipProperties.ClipOverrides);
          
                // Computed after overrides are applied, so the hash covers the overridden
                // configuration.
                engine.Clip.ComputeHashCode(true);
                await engine.GetSpecificDataSourceConfigAsync();                                                                        //Some clip types need a special datasource configuration

                // No fetch happens when SkipGetData is set or the multiclip state is Mapped_OK; an
                // empty ClipFetchResult then supplies the status, containers and timings used
                // below.
                IClipFetchResult clipFetchResult = !engine.SkipGetData && engine.Clip.MulticlipState != multiclipState.Mapped_OK ? await engine.GetDataAsync(clipPriority) : new ClipFetchResult();
                
                engine.Clip.RenderResult.Status = clipFetchResult.Status;
                engine.Clip.RenderResult.DataContainerResults = clipFetchResult.DataContainerResults;

                // NumResults was reset to 0 above, so parsing runs only if the fetch was OK and
                // raised the count.
                if (engine.Clip.RenderResult.Status == clipStatus.OK && engine.NumResults > 0)
                    {
                    // The parse status replaces the fetch status.
                    engine.Clip.RenderResult.Status = await engine.ParseDataFeedAsync(engine.NumResults);
                    if (engine.IsSlotDataDump)
                        {
                        // For data-dump slots GetOffersCount becomes the real result count, which
                        // ApplyDataAsync then uses as the number of virtual slots to fill.
                        engine.Clip.RenderResult.GetOffersCount = engine.NumResults;
                        }
                    // Debug XML is built only for dataListItem 0. Each value is escaped with
                    // SecurityElement.Escape and the XML declaration is stripped from Response so
                    // the pieces can sit inside ResultXmlTmpl.
                    if (engine.DebugLevel > 0 && dataListItem == 0)
                        {
                        engine.Clip.RenderResult.ResultXml = string.Format(engine.ResultXmlTmpl, SecurityElement.Escape(engine.RequestUrl), SecurityElement.Escape(engine.Request), SecurityElement.Escape(engine.Response.StripXmlDeclaration(true)));
                        }
                    // This is the list RenderAsync indexes by slotNr.
                    engine.Clip.RenderResult.DataList = engine.ClipDataList;
                    }
                else if (engine.IsSlotDataDump)
                    {
                    // Even without usable data a dump slot takes NumResults, e.g. 0, so
                    // ApplyDataAsync's fill loop runs zero times.
                    engine.Clip.RenderResult.GetOffersCount = engine.NumResults;
                    }

                engine.Clip.RenderResult.NumResults = engine.NumResults;
                engine.Clip.RenderResult.FetchDurationAggregated += clipFetchResult.FetchDuration;
                // Measured from the fetch result's StartTime to now, so the render duration
                // includes parsing as well as fetching.
                engine.Clip.RenderResult.RenderDurationAggregated += (int)DateTime.Now.Subtract(clipFetchResult.StartTime).TotalMilliseconds;
                // Raw request and response are copied into the result only when debugLevel is
                // above 0.
                if (engine.DebugLevel > 0)
                    {
                    engine.Clip.RenderResult.Request = engine.Request;
                    engine.Clip.RenderResult.Response = engine.Response;
                    }
                }
            catch (Exception e)
                {
                Log.Error(e, "Error in {Class}::{Method}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name);
                // The status is the only field changed on failure; whatever was filled before the
                // exception stays in the result.
                engine.Clip.RenderResult.Status = clipStatus.NoData;
                }
            return engine.Clip.RenderResult;
            }
        /// <summary>
        /// Gets the data feed of the clip and logs the fetch statistics
        /// </summary>
        public static async Task<IClipFetchResult> GetDataAsync(this IEngine engine, clipPriority clipPriority)
            {
            // Non-dump slots fetch GetOffersCount items. A dump slot uses its own DataDumpCount if
            // positive, else GetOffersCount if above 1, else engine.DataDumpCount; e.g.
            // DataDumpCount 0 and GetOffersCount 1 gives 100000, while DataDumpCount 25 gives 25.
            Int32 datafeedcount = engine.IsSlotDataDump
                                 ? (engine.RenderConfiguration.SlotProperties.Properties.DataDumpCount > 0 ? engine.RenderConfiguration.SlotProperties.Properties.DataDumpCount
                                     : engine.Clip.RenderResult.GetOffersCount > 1 ? engine.Clip.RenderResult.GetOffersCount : engine.DataDumpCount)
                                 : engine.Clip.RenderResult.GetOffersCount;

            // The fetch sits outside the try, so its exceptions reach RenderClipAsync's catch;
            // only the statistics logging is guarded here.
            IClipFetchResult result = await engine.GetDataFeedAsync(engine.ClipConfig, clipPriority, datafeedcount);

            try
                {
                // Statistics are written only for a non-null result that asks for them with
                // CollectStats.
                if (result != null && result.CollectStats)
                    {
                    // One id shared by the summary record and all detail records of this fetch, so
                    // they can be linked.
                    Guid id = Guid.NewGuid();

                    if (result.Detail != null)
                        {
                        IWebClientResultDetail httpResultDetail = result.Detail;
                        IWebClientResultErrorLog errorLog = result.Detail.ErrorLog;
                        // LogContext.Push attaches the properties only within the using scope, so
                        // the single Information event inside carries them to the database target.
                        // Negative channel and clip ids are stored as 0, request content is kept
                        // only when debugging or when an error log exists, and <?...?>
                        // declarations in XML content are wrapped in <!-- --> comments.
                        using (LogContext.Push(new SqlLogPropertiesDataAcquisition("DataAcquisition", LogTarget.Database, id)
                            {
                            RenderProcessType = (Int32)engine.RenderConfiguration.ChannelProperties.Rendering.RenderProcessType.Value,
                            RenderProcessSource = (Int32)engine.RenderConfiguration.ChannelProperties.Rendering.RenderProcessSource.Value,
                            RenderProcessInitiatorName = engine.RenderConfiguration.ChannelProperties.Rendering.RenderProcessInitiatorName,
                            RenderProcessInitiatorID = engine.RenderConfiguration.ChannelProperties.Rendering.RenderProcessInitiatorID,
                            RenderProcessID = engine.RenderConfiguration.ChannelProperties.Rendering.RenderProcessID,
                            CustomerID = engine.CustomerID,
                            InterfaceID = engine.Clip.Interface,
                            ServiceID = engine.Clip.Service,

                            RootChannelID = engine.RenderConfiguration.ChannelProperties.RootChannelID < 0 ? 0 : engine.RenderConfiguration.ChannelProperties.RootChannelID,
                            ParentChannelID = engine.RenderConfiguration.ChannelProperties.ParentChannelID < 0 ? 0 : engine.RenderConfiguration.ChannelProperties.ParentChannelID,
                            ChannelID = engine.RenderConfiguration.ChannelProperties.ID < 0 ? 0 : engine.RenderConfiguration.ChannelProperties.ID,
                            ClipID = engine.Clip.ID < 0 ? 0 : engine.Clip.ID,
                            Context = (Int16)engine.Context,
                            TotalDuration = result.FetchDuration,

                            FetchRetries = errorLog == null ? 0 : errorLog.Retries,
                            RequestMethod = httpResultDetail.Request.Method,
                            RequestProtocol = httpResultDetail.Request.RequestUri == null ? string.Empty : httpResultDetail.Request.RequestUri.Scheme,
                            RequestHost = httpResultDetail.Request.RequestUri == null ? string.Empty : httpResultDetail.Request.RequestUri.Host,
                            RequestUrl = httpResultDetail.Request.RequestUri == null ? string.Empty : httpResultDetail.Request.RequestUri.AbsoluteUri,
                            RequestPort = httpResultDetail.Request.RequestUri == null ? 0 : httpResultDetail.Request.RequestUri.Port,
                            RequestContentType = httpResultDetail.Request.ContentType,
                            RequestContentLength = httpResultDetail.Request.ContentLength,
                            RequestContent = engine.DebugLevel > 0 || errorLog != null ? httpResultDetail.Request.Content : string.Empty,
                            RequestContentXml = httpResultDetail.Request.IsContentXml && httpResultDetail.Request.Content != null && httpResultDetail.Request.Content.TrimStart().StartsWith("<") ? Regex.Replace(httpResultDetail.Request.Content, @"(<\?[^>]+\?>)", "<!-- $1 -->", RegexOptions.Singleline) : string.Empty,
                            OperationStart = result.FetchStartTime,
                            OperationEnd = result.FetchEndTime
                            }.ToPropertyEnricherArray()))
                            {
                            // The message only carries the pushed properties; the data lives in
                            // the enricher values.
                            Log.Information("Logging stats to DB (DataAcquisition)");
                            }

                        // The first detail record describes the final request as retry 0 with
                        // empty exception fields; response content is kept only when debugging or
                        // when the status code is above 400.
                        using (LogContext.Push(new SqlLogPropertiesDataAcquisitionDetail("DataAcquisitionDetail", LogTarget.Database, id)
                            {
                            RetryNr = 0,
                            LocalIP = httpResultDetail.Request.LocalIpAddress,
                            RequestDuration = (Int32)httpResultDetail.Request.Duration.TotalMilliseconds,
                            ResponseDuration = 0,
                            ResponseStatusCode = httpResultDetail.Response.StatusCode,
                            ResponseContent = engine.DebugLevel > 0 || httpResultDetail.Response.StatusCode > 400 ? httpResultDetail.Response.Content : string.Empty,
                            ResponseContentXml = httpResultDetail.Response.IsContentXml && httpResultDetail.Response.Content != null && httpResultDetail.Response.Content.TrimStart().StartsWith("<") ? Regex.Replace(httpResultDetail.Response.Content, @"(<\?[^>]+\?>)", "<!-- $1 -->", RegexOptions.Singleline) : string.Empty,
                            ResponseContentLength = httpResultDetail.Response.ContentLength,
                            //No exception yet
                            ExceptionType = string.Empty,
                            ExceptionMessage = string.Empty,
                            ExceptionStatusCode = 0,

                            OperationDetailStart = httpResultDetail.Request.Start,
                            OperationDetailEnd = httpResultDetail.Request.End
                            }.ToPropertyEnricherArray()))
                            {
                            Log.Information("Logging stats to DB (DataAcquisitionDetail)");
                            }
            
                        // Each collected error adds one more detail record under the same id, with
                        // its Try as RetryNr and the exception type, message and status code; its
                        // XML content is left null.
                        if (errorLog != null)
                            {
                            foreach (IWebClientResultError collectedError in errorLog.Errors)
                                {
                                using (LogContext.Push(new SqlLogPropertiesDataAcquisitionDetail("DataAcquisitionDetail", LogTarget.Database, id)
                                    {
                                    RetryNr = collectedError.Try,
                                    LocalIP = collectedError.Request.LocalIpAddress,
                                    RequestDuration = (Int32)collectedError.Request.Duration.TotalMilliseconds,
                                    ResponseDuration = 0,
                                    ResponseStatusCode = collectedError.Response.StatusCode,
                                    ResponseContent = engine.DebugLevel > 0 || collectedError.Response.StatusCode > 400 ? collectedError.Response.Content : string.Empty,
                                    ResponseContentXml = null,
                                    ResponseContentLength = collectedError.Response.ContentLength,
                                    ExceptionType = collectedError.Exception.GetType().ToString(),
                                    ExceptionMessage = collectedError.Exception.Message,
                                    ExceptionStatusCode = collectedError.Exception.StatusCode,

                                    OperationDetailStart = collectedError.Request.Start,
                                    OperationDetailEnd = collectedError.Request.End
                                    }.ToPropertyEnricherArray()))
                                    {
                                    Log.Information("Logging stats to DB (DataAcquisitionDetail)");
                                    }
                                }
                            }
                        }
                    }
                }
            catch (Exception e)
                {
                // Logging failures are written to the log and swallowed, so the fetch result is
                // still returned.
                Log.Error(e, "Error in {Class}::{Method}: Channel slot {Channel}:{SlotNr}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, engine.ChannelName, engine.SlotNr);
                }

            // May be null when GetDataFeedAsync returned null.
            return result;
            }
        /// <summary>
        /// Applies the fetched data to the content: replaces the variables and, for data dump slots, expands the slot into its virtual slots.
        /// </summary>
        /// <param name="originalContent">The original content to be parsed</param>
        /// <param name="slotNr">The current slotNr (e.g. 1)</param>
        /// <param name="dataListItem">The actual offset within the data list of a multiclip stage</param>
        /// <param name="context">The enum the render process was called with</param>
        /// <returns>The processed content</returns>
        public static async Task<string> ApplyDataAsync(this IEngine engine, string originalContent, Int32 slotNr, Int32 dataListItem, callContext context)
            {
            // Without a clip there is no render result to read, so the content is returned
            // unchanged.
            if (engine.Clip == null) return originalContent;

            string result = null;
            String dataDumpTemplateStart = string.Empty;
            String dataDumpTemplateEnd = string.Empty;

            // For data-dump slots this holds NumResults as set by the render, so it is the number
            // of virtual slots.
            Int32 resultLimit = engine.Clip.RenderResult.GetOffersCount;
            clipStatus renderStatus = engine.Clip.RenderResult.Status;

            IClipRenderTaskConfiguration renderConfiguration = engine.RenderConfiguration;
            // Only an explicit true counts; a missing SlotProperties or Properties means an
            // ordinary slot.
            bool isSlotDataDump = renderConfiguration.SlotProperties?.Properties?.DataDump == true;

            if (isSlotDataDump == false)
                {
                result = originalContent;
                }
            else
                {
                // The expander gets the result count and the Count of the first ResultDataDump
                // entry (0 when there is none); the extra token is empty for a multiclip preview
                // data dump and "DATADUMP|true" otherwise.
                VirtualSlotExpander expander = new VirtualSlotExpander(resultLimit, engine.ResultDataDump?.FirstOrDefault()?.Count ?? 0, VirtualSlotExpander.SlotMarkerState.SlotMarkers,
                renderConfiguration.ChannelProperties.IsMulticlipPreviewDataDump ? string.Empty : "DATADUMP|true", renderConfiguration.TemplateProperties.DistributedDynamicTokenValuesByTokenTag, engine.VariablesParser);
                // Each regex match is rewritten by the expander's MatchFound callback, and the
                // virtual slots it builds are kept on the engine for ReplaceVariablesAsync to
                // fill.
                result = expander.VslotMatchRegex.Replace(originalContent, expander.MatchFound);
                engine.DataDumpExpandedVSlots = expander.DictVSlots;
                }
            // Variables are replaced only for an OK render or in the Editor context;
            // ReplaceVariablesAsync does nothing anyway when ClipDataList is missing or too short.
            if (renderStatus == clipStatus.OK || context == callContext.Editor)
                {
                if (isSlotDataDump)
                    {
                    // Each result index fills its own virtual slot in DataDumpExpandedVSlots, e.g.
                    // resultLimit 3 fills keys 1, 2 and 3; when the dictionary is too short
                    // ReplaceVariablesAsync edits result instead, with a shifted slot number.
                    for (Int32 dataListItemNr = 0; dataListItemNr < resultLimit; dataListItemNr++)
                        {
                        result = (await engine.ReplaceVariablesAsync(dataListItemNr, slotNr, result)).Content;
                        }
                    }
                else
                    {
                    result = (await engine.ReplaceVariablesAsync(dataListItem, slotNr, result)).Content;
                    }
                }

            if (isSlotDataDump)                             //Finishes the dataDump by embedding it in the master template
                {
                // dataDumpTemplateStart and dataDumpTemplateEnd are still empty here, so only the
                // joined virtual slots replace the marked block. For slotNr 3 the pattern is
                // __SLMRK:3[§_].*__/SLMRK:3__; Singleline lets . span lines, and the greedy .*
                // runs from the first opening marker to the last closing one. The text passes
                // through StringFx.RegexEscapeReplacement before it is used as the replacement.
                result = Regex.Replace(result, $"__SLMRK:{slotNr}[§_].*__/SLMRK:{slotNr}__", StringFx.RegexEscapeReplacement(dataDumpTemplateStart + string.Join(string.Empty, engine.DataDumpExpandedVSlots.Values) + dataDumpTemplateEnd), RegexOptions.Singleline | RegexOptions.IgnoreCase);
                }
            return result;
            }
        /// <summary>
        /// Replaces the variables of a slot in the content
        /// </summary>
        /// <param name="engine"></param>
        /// <param name="dataListItem">The multiclip stage dataListItem - 0 for non multiclip pipelines</param>
        /// <param name="slotNr"></param>
        /// <param name="content">The content in which the variables are replaced</param>
        public static async Task<IOperationResult> ReplaceVariablesAsync(this IEngine engine, Int32 dataListItem, Int32 slotNr, string content)
            {
            // The content is returned unchanged when there is no data for dataListItem or no
            // variables for the slot.
            IOperationResult result = new ReplaceVariablesResult { Content = content };

            IList<IClipData> datalist = engine.ClipDataList;
            IClipRenderTaskConfiguration renderConfiguration = engine.RenderConfiguration;

            bool isSlotDataDump = renderConfiguration.SlotProperties?.Properties?.DataDump == true;
            // HTML encoding is requested unless the channel's object type is XML.
            bool encodeIfHtml = !renderConfiguration.IsXml(renderConfiguration.ChannelProperties.ObjectTypeID);
            // dataListItem must index an existing ClipDataList entry.
            if (datalist != null && datalist.Count > dataListItem)
                {
                if (renderConfiguration.TemplateProperties.VariablesPerSlot.ContainsKey(slotNr))
                    {
                    // Virtual slot keys start at 1, so dataListItem 0 fills key 1.
                    int dataDumpExpandedVSlotsIndex = dataListItem + 1;                     //dataListItem = 0 for result = 1
                    IList<string> variablesToBeValidatedInSlot = renderConfiguration.TemplateProperties.VariablesPerSlot[slotNr];
                    // The virtual-slot path needs more dictionary entries than dataListItem, e.g.
                    // 3 entries allow dataListItem 2 and key 3; otherwise the content itself is
                    // edited below.
                    if (isSlotDataDump && engine.DataDumpExpandedVSlots.Count > dataListItem)
                        {
                        string dataDumpSlot = engine.DataDumpExpandedVSlots[dataDumpExpandedVSlotsIndex];
                        foreach (string variablePerSlot in variablesToBeValidatedInSlot)
                            {
                            IEnumerable<VariableAlternative> isolatedVariables = SplitPipedVariables(variablePerSlot);
                            // The virtual slot's key is passed as the slot number, so variables
                            // resolve against that slot's own text.
                            dataDumpSlot = (await engine.ReplaceVariablesAsync(dataDumpSlot, dataListItem, dataDumpExpandedVSlotsIndex, isolatedVariables, -1, encodeIfHtml)).Content;
                            }
                        // The edited text is written back into the dictionary; the returned result
                        // keeps the unchanged content.
                        engine.DataDumpExpandedVSlots[dataDumpExpandedVSlotsIndex] = dataDumpSlot;
                        }
                    else
                        {
                        // A dump slot that reaches this path shifts its slot number by the item,
                        // e.g. slotNr 2 and dataListItem 1 give 3; ordinary slots keep slotNr.
                        Int32 multiClipCorrectedSlotNr = isSlotDataDump ? slotNr + dataListItem : slotNr;
                        foreach (string variablePerSlot in variablesToBeValidatedInSlot)
                            {
                            IEnumerable<VariableAlternative> isolatedVariables = SplitPipedVariables(variablePerSlot);
                            result = await engine.ReplaceVariablesAsync(result.Content, dataListItem, multiClipCorrectedSlotNr, isolatedVariables, -1, encodeIfHtml);
                            }
                        }
                    }
                // Image variables are replaced inside ChannelProperties.ImageConfiguration itself,
                // without HTML encoding, so the shared configuration is changed in place and later
                // calls see the already replaced string.
                if (!string.IsNullOrEmpty(renderConfiguration.ChannelProperties.ImageConfiguration) && renderConfiguration.TemplateProperties.ImageVariablesPerSlot != null && renderConfiguration.TemplateProperties.ImageVariablesPerSlot.ContainsKey(slotNr))
                    {
                    IList<string> variablesToBeValidatedInSlot = renderConfiguration.TemplateProperties.ImageVariablesPerSlot[slotNr];
                    Int32 multiClipCorrectedSlotNr = isSlotDataDump ? slotNr + dataListItem : slotNr;
                    foreach (string variablePerSlot in variablesToBeValidatedInSlot)
                        {
                        IEnumerable<VariableAlternative> isolatedVariables = SplitPipedVariables(variablePerSlot);
                        renderConfiguration.ChannelProperties.ImageConfiguration = (await engine.ReplaceVariablesAsync(renderConfiguration.ChannelProperties.ImageConfiguration, dataListItem, multiClipCorrectedSlotNr, isolatedVariables, 20, false)).Content;
                        }
                    }
                }
            return result;
            }
        /// <summary>
        /// Splits a complex variable into its variables by "|" as delimiter. e.g. test = _{test|test2}_ is also accepted as the later test2 could contain test
        /// </summary>
        /// <param name="variable">The complex variable</param>
        /// <param name="splitPipedVariables">Whether to split complex variables (_{}_, _Data:{}_) or not</param>
        public static IEnumerable<VariableAlternative> SplitPipedVariables(string variable, bool splitPipedVariables = true)
            {
            // Each alternative keeps the whole variable next to one piece, e.g. "a|b" gives
            // ("a|b","a") and ("a|b","b"). Null or empty input gives an empty list, and "a||b"
            // gives the same as "a|b" because empty pieces are dropped.
            List<VariableAlternative> variables = new List<VariableAlternative>();
            if (string.IsNullOrEmpty(variable)) return variables;
            if (!splitPipedVariables)
                {
                // Without splitting, the variable is both the whole and its only alternative.
                variables.Add(new VariableAlternative(variable, variable));
                return variables;
                }

            string[] pipedVariables = variable.Split(new[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
            pipedVariables?.ForEach(isolatedVariable => variables.Add(new VariableAlternative(variable, isolatedVariable)));
            return variables;

            }
        }
    }
