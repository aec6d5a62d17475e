/*
 * Declares the engine contract that renders a clip. One object carries the clip, its
 * configuration, parser and settings, the fetched data and counts, and the request and response
 * text. In ItemsEngine, fetching sets NumResults and parsing turns it into ClipDataList. Variable
 * replacement then reads items from that list by index.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CALLATIA.Cache.AppSettings.Backend;
using CALLATIA.Structure.Shared.BasicTypes;
using CALLATIA.Structure.Shared.Clips;
using CALLATIA.Structure.Shared.Inheritance;
using CALLATIA.Structure.Shared.Rendering;

namespace CALLATIA.Structure.Shared.Engines
{
    public interface IEngine
    {
        IClip<IClipConfig> Clip { get; set; }
        IClipConfig ClipConfig { get; set; }
        /// <summary>
        /// Read-only here; ItemsEngine.Create is what stores it.
        /// </summary>
        IClipRenderTaskConfiguration RenderConfiguration { get; }
        IBackendAppSettingsCache AppSettingsCache { get; }
        /// <summary>
        /// Read-only here; Program sets it through the concrete engine before calling Create.
        /// </summary>
        IVariablesParser VariablesParser { get; }
        IRenderOptions RenderOptions { get; set; }
        IList<IClipData> ClipDataList { get; set; }
        List<Dictionary<string, object>> ResultDataDump { get; }
        /// <summary>
        /// Same shape as VirtualSlotExpander.DictVSlots: text keyed by slot number.
        /// </summary>
        IDictionary<int, string> DataDumpExpandedVSlots { get; set; }
        int NumResults { get; set; }
        int NumOffers { get; set; }
        int CustomerID { get; set; }
        int DebugLevel { get; set; }
        int DataDumpCount { get; set; }
        int SlotNr { get; set; }
        bool SkipGetData { get; set; }
        bool IsSlotDataDump { get; set; }
        string DataDumpSkipMode { get; set; }
        string ChannelName { get; set; }
        string InterfaceName { get; set; }
        string ServiceName { get; set; }
        string RequestUrl { get; }
        string Request { get; set; }
        string Response { get; set; }
        string ResultXmlTmpl { get; }
        callContext Context { get; set; }

        void InitEngine();

        Task<bool> ApplyClipOverridesAsync(IDynamicClipOverrides clipOverrides);

        Task GetSpecificDataSourceConfigAsync();

        /// <summary>Renders the clip: fetches and parses its data into the clip's render result.</summary>
        Task<IClipRenderResult> RenderClipAsync(IClipRenderTaskConfiguration clipRenderConfiguration, int slotNr, int dataListItem, IClip<IClipConfig> clip, clipPriority clipPriority, IClipRenderResult multiclipRenderResult, callContext context);

        /// <summary>Applies the fetched data to the content of a slot.</summary>
        Task<string> ApplyDataAsync(string content, int slotNr, int dataListItem, callContext context);

        /// <summary>Gets the data feed of the clip and logs the fetch statistics.</summary>
        Task<IClipFetchResult> GetDataAsync(clipPriority clipPriority);

        Task<IClipFetchResult> GetDataFeedAsync(IClipConfig clipConfiguration, clipPriority clipPriority, int getOffersCount);

        /// <summary>
        /// ItemsEngine takes this many leading items into ClipDataList and reports OK even when it
        /// takes none.
        /// </summary>
        Task<clipStatus> ParseDataFeedAsync(int numResults);

        Task<IOperationResult> ReplaceVariablesAsync(int dataListItem, int slotNr, string content);

        /// <summary>
        /// The alternatives are the names of one variable. ItemsEngine replaces VariableFull with
        /// the value of the first name the item holds and returns a ReplaceVariablesResult.
        /// </summary>
        Task<IOperationResult> ReplaceVariablesAsync(string template, int dataListItem, int clipSlotNr, IEnumerable<VariableAlternative> variableAlternatives, int forcedChannelTypeID, bool encodeIfHtmlHint);
    }

    public interface IEngineRenderResult
    {
        IClipRenderResult ClipRenderResult { get; set; }
        IClipData ClipData { get; set; }
    }

    /// <summary>One alternative of a piped variable: the full variable as it stands in the template and one of its names.</summary>
    public class VariableAlternative
    {
        /// <summary>
        /// Alternatives of one piped variable share VariableFull, so replacing by it replaces the
        /// whole variable in the template, whichever name matched.
        /// </summary>
        public VariableAlternative(string variableFull, string isolatedVariable)
        {
            VariableFull = variableFull;
            IsolatedVariable = isolatedVariable;
        }

        public string VariableFull { get; }
        public string IsolatedVariable { get; }
    }
}
