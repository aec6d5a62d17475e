/*
 * Declares the variable parser's contract and the configuration of one clip render task. Most
 * parser methods take text and return it with one kind of token handled, so callers chain them.
 * The configuration groups channel, slot, clip and template properties, each a mutable object
 * behind a get-only property.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using System.Threading.Tasks;
using CALLATIA.Structure.Shared.BasicTypes;
using CALLATIA.Structure.Shared.Channels;
using CALLATIA.Structure.Shared.Inheritance;
using syntax.DbFx;

namespace CALLATIA.Structure.Shared.Rendering
{
    public interface IVariablesParser
    {
        /// <summary>
        /// ItemsEngine passes its forced channel type as slotObjectTypeID and the item's string
        /// value as replaceObj.
        /// </summary>
        string Replace(string variable, Int32 cnt, object replaceObj, string content, bool htmlEncode, int slotObjectTypeID);
        string RemoveSlotMarkers(string templateContent);
        string RemoveChannelTags(IChannel channel, string templateContent);
        string RemoveRegionTags(IChannel channel, string templateContent);
        string HandleFailedVariables(string content, failedVarsCatchMode catchFailedVarsMode);
        RemoveFailedSlotsResult RemoveFailedSlots(string template);
        string ReplaceDate(DateTime date, string template);
        string ReplaceBaseAppUrl(string template);
        Task<string> ReplaceObjectReferencesAsync(IChannel channel, callContext context, string template, IDataSourceRegistry<DbDataSource> dataSourceRegistry);
        string ReplaceSlotCount(int cntSlots, string template);
        string ReplaceFailedVariables(string content, IDictionary<int, IList<string>> variablesPerSlot, bool extractvariablesFromContentIfNoneProvided = false);
        /// <summary>
        /// removeUnmatchedVariables defaults to true, while the extraction flag of
        /// ReplaceFailedVariables defaults to false.
        /// </summary>
        string ReplaceFailedVariable(string variableFull, string variableIsolated, Int32 clipSlotNr, string replacestring, string content, bool encode, Int32 slotObjectTypeID, bool removeUnmatchedVariables = true);
        List<string> IsolateVariables(IList<string> variablesFull);
        /// <summary>
        /// Both callers shown pass an empty searchstring: Program with slot 1, and
        /// VirtualSlotExpander with each copy's slot number.
        /// </summary>
        string ReplaceID(string searchstring, Int32 slotNr, string content);
        string ReplaceVariablesInOutputNameAndPath(IChannel channel, string content, Int32 distributionSetID);
        string EscapeByType(string content, int channelObjectTypeID);
        string EncodeIfHtml(string content, Encoding outputEncoding, bool keepVariables);
    }

    /// <summary>The render options of a channel; the engines that use them know their kind.</summary>
    public interface IRenderOptions
    {
    }

    public interface IVariablesExtractionResult
    {
        /// <summary>
        /// Keyed by slot number; Program stores this map as the template's VariablesPerSlot.
        /// </summary>
        IDictionary<int, IList<string>> VariablesPerSlot { get; }
        bool ContainsChannelSlot { get; }
    }

    public class VariablesExtractionResult : IVariablesExtractionResult
    {
        public IDictionary<int, IList<string>> VariablesPerSlot { get; set; }
        public bool ContainsChannelSlot { get; set; }
    }

    public class RemoveFailedSlotsResult : OperationResult
    {
        /// <summary>
        /// The number of replacements made, alongside the content and success flag.
        /// </summary>
        public int ReplacementCount { get; set; }
    }

    public interface IClipRenderTaskConfiguration
    {
        ChannelProperties ChannelProperties { get; }
        SlotProperties SlotProperties { get; }
        ClipProperties ClipProperties { get; }
        TemplateProperties TemplateProperties { get; }
        /// <summary>
        /// RenderTaskConfiguration answers true only for LiveContentXML.
        /// </summary>
        bool IsXml(int objectTypeID);
    }

    public class ChannelProperties
    {
        public int ID { get; set; }
        public int RootChannelID { get; set; }
        public int ParentChannelID { get; set; }
        public string Name { get; set; }
        public int ObjectTypeID { get; set; }
        public string ImageConfiguration { get; set; }
        public bool IsMulticlipPreviewDataDump { get; set; }
        /// <summary>
        /// Created together with the channel properties, so Rendering is non-null until it is
        /// replaced.
        /// </summary>
        public RenderingProperties Rendering { get; set; } = new RenderingProperties();
    }

    public class RenderingProperties
    {
        public IRenderOptions RenderOptions { get; set; }
        /// <summary>
        /// Nullable, so an unset value stays distinct from 0.
        /// </summary>
        public int? RenderProcessType { get; set; }
        public int? RenderProcessSource { get; set; }
        public string RenderProcessInitiatorName { get; set; }
        public int RenderProcessInitiatorID { get; set; }
        public int RenderProcessID { get; set; }
    }

    public class SlotProperties
    {
        public SlotPropertyValues Properties { get; set; } = new SlotPropertyValues();
    }

    public class SlotPropertyValues
    {
        /// <summary>
        /// Program sets this from the --datadump argument.
        /// </summary>
        public bool DataDump { get; set; }
        public string DataDumpSkipMode { get; set; }
        public int DataDumpCount { get; set; }
    }

    public class ClipProperties
    {
        public IDynamicClipOverrides ClipOverrides { get; set; }
    }

    /// <summary>
    /// VariablesPerSlot and the distributed token map start empty, while ImageVariablesPerSlot is
    /// null until set. The token map's lists are indexed by slot number minus 1, as
    /// VirtualSlotExpander reads them: a tag with the values a and b gives a to slot 1 and b to
    /// slot 2.
    /// </summary>
    public class TemplateProperties
    {
        public IDictionary<int, IList<string>> VariablesPerSlot { get; set; } = new Dictionary<int, IList<string>>();
        public IDictionary<int, IList<string>> ImageVariablesPerSlot { get; set; }
        /// <summary>The values of each distributed dynamic token, one a slot, by the token's tag.</summary>
        public IDictionary<string, IList<string>> DistributedDynamicTokenValuesByTokenTag { get; set; } = new Dictionary<string, IList<string>>();
    }
}
