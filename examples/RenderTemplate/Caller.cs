/*
 * Adapts a list of string-keyed items to the clip engine interfaces, so a template can be rendered
 * from an in-memory item list with no fetch over the network. GetDataFeedAsync caps the result
 * count at the requested offer count. ParseDataFeedAsync exposes that many leading items as
 * ClipDataList. ReplaceVariablesAsync reads one item of that list by index, so parsing has to come
 * before any replacement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALLATIA.ClipGenerator.Engine;
using CALLATIA.Structure.Shared.BasicTypes;
using CALLATIA.Structure.Shared.Clips;
using CALLATIA.Structure.Shared.Engines;
using CALLATIA.Structure.Shared.Rendering;
using Newtonsoft.Json;

namespace RenderTemplate
{
    /// <summary>One result of the data source: its fields by variable name.</summary>
    public class DataItem : Dictionary<string, string>, IClipData
    {
    }

    public class ClipConfig : IClipConfig
    {
        public int GetOffersCount { get; set; } = 1;
    }

    public class Clip : IClip<IClipConfig>
    {
        public int ID { get; set; }
        public string Interface { get; set; }
        public string Service { get; set; }
        public IClipConfig ClipConfig { get; set; } = new ClipConfig();
        public IClipRenderResult RenderResult { get; set; }
        public bool IsOverridden { get; set; }
        public multiclipState MulticlipState { get; set; }

        public int ComputeHashCode(bool recompute)
        {
            // The recompute flag is not consulted, and HashCode.Combine seeds per process, so the
            // value matches only within one run and should not be stored.
            return HashCode.Combine(ID, Interface, Service);
        }
    }

    public class RenderTaskConfiguration : IClipRenderTaskConfiguration
    {
        public ChannelProperties ChannelProperties { get; set; } = new ChannelProperties();
        public SlotProperties SlotProperties { get; set; } = new SlotProperties();
        public ClipProperties ClipProperties { get; set; } = new ClipProperties();
        public TemplateProperties TemplateProperties { get; set; } = new TemplateProperties();

        public bool IsXml(int objectTypeID)
        {
            // Only LiveContentXML counts as XML; LiveContentJSON and every other object type give
            // false.
            return objectTypeID == (int)objectType.LiveContentXML;
        }
    }

    /// <summary>The engine of a data source that serves a list of items, such as the items of a JSON file.</summary>
    public class ItemsEngine : Engine
    {
        private readonly IList<DataItem> items;

        public ItemsEngine(IList<DataItem> items, string requestUrl)
        {
            this.items = items;
            RequestUrl = requestUrl;
        }

        public override IEngine Create(IClipRenderTaskConfiguration clipRenderConfiguration)
        {
            // Stores the configuration and returns this same instance rather than a new engine, so
            // the caller's reference and the returned one are one object.
            RenderConfiguration = clipRenderConfiguration;
            return this;
        }

        public override Task<IClipFetchResult> GetDataFeedAsync(IClipConfig clipConfiguration, clipPriority clipPriority, int getOffersCount)
        {
            // With 5 items and an offer count of 1 this gives 1; with no items it gives 0, and the
            // status below becomes NoData.
            NumResults = Math.Min(items.Count, getOffersCount);
            Request = "GET " + RequestUrl;
            // The logged response is the whole item list, even when fewer results are taken.
            Response = JsonConvert.SerializeObject(items);
            return Task.FromResult<IClipFetchResult>(new ClipFetchResult { Status = NumResults > 0 ? clipStatus.OK : clipStatus.NoData });
        }

        public override Task<clipStatus> ParseDataFeedAsync(int numResults)
        {
            // Takes the leading numResults items; a count of 0 or less gives an empty list, yet
            // the status is still OK.
            ClipDataList = items.Take(numResults).ToList<IClipData>();
            return Task.FromResult(clipStatus.OK);
        }

        /// <summary>Replaces the variable with the value of its first alternative that the item holds.</summary>
        public override Task<IOperationResult> ReplaceVariablesAsync(string template, int dataListItem, int clipSlotNr, IEnumerable<VariableAlternative> variableAlternatives, int forcedChannelTypeID, bool encodeIfHtmlHint)
        {
            DataItem item = (DataItem)ClipDataList[dataListItem];
            // Alternatives are tried in order and matched case-sensitively against the item's
            // keys: for the names title then name, an item holding only name supplies its name
            // value.
            VariableAlternative found = variableAlternatives.FirstOrDefault(alternative => item.ContainsKey(alternative.IsolatedVariable));
            if (found != null)
            {
                template = VariablesParser.Replace(found.VariableFull, clipSlotNr, item[found.IsolatedVariable], template, encodeIfHtmlHint, forcedChannelTypeID);
            }
            // When no alternative matches, the template comes back unchanged and both flags are
            // false.
            return Task.FromResult<IOperationResult>(new ReplaceVariablesResult { Content = template, IsSuccess = found != null, IsVariableReplaced = found != null });
        }
    }
}
