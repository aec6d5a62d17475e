/*
 * Declares the data contracts of a clip: its identity and config, the data items of its results,
 * and the outcomes of fetching and rendering it. Configs and fetch results are read-only through
 * their interfaces, while a render result can be set member by member.
 */
using System;
using System.Collections.Generic;
using CALLATIA.Structure.Shared.BasicTypes;
using syntax.Net.Web;

namespace CALLATIA.Structure.Shared.Clips
{
    /// <summary>The data item of one result; the data source's engine brings its own.</summary>
    public interface IClipData
    {
    }

    public interface IClipConfig
    {
        int GetOffersCount { get; }
    }

    public interface IClip<TConfig>
    {
        int ID { get; }
        string Interface { get; }
        string Service { get; }
        TConfig ClipConfig { get; }
        /// <summary>
        /// Unlike the clip's identity, the render result can be replaced through the interface.
        /// </summary>
        IClipRenderResult RenderResult { get; set; }
        bool IsOverridden { get; set; }
        multiclipState MulticlipState { get; }
        int ComputeHashCode(bool recompute);
    }

    /// <summary>
    /// GetOffersCount is settable here, unlike the read-only one on IClipConfig.
    /// </summary>
    public interface IClipRenderResult
    {
        clipStatus Status { get; set; }
        int GetOffersCount { get; set; }
        int NumResults { get; set; }
        IList<IClipData> DataList { get; set; }
        IList<IClipFetchResult> DataContainerResults { get; set; }
        string ResultXml { get; set; }
        string Request { get; set; }
        string Response { get; set; }
        int FetchDurationAggregated { get; set; }
        int RenderDurationAggregated { get; set; }
    }

    /// <summary>
    /// Until set, Status is Undefined, the counts are 0, and the lists and strings are null.
    /// </summary>
    public class ClipRenderResult : IClipRenderResult
    {
        public clipStatus Status { get; set; }
        public int GetOffersCount { get; set; }
        public int NumResults { get; set; }
        public IList<IClipData> DataList { get; set; }
        public IList<IClipFetchResult> DataContainerResults { get; set; }
        public string ResultXml { get; set; }
        public string Request { get; set; }
        public string Response { get; set; }
        public int FetchDurationAggregated { get; set; }
        public int RenderDurationAggregated { get; set; }
    }

    public interface IClipFetchResult
    {
        clipStatus Status { get; }
        IList<IClipFetchResult> DataContainerResults { get; }
        DateTime StartTime { get; }
        DateTime FetchStartTime { get; }
        DateTime FetchEndTime { get; }
        int FetchDuration { get; }
        bool CollectStats { get; }
        IWebClientResultDetail Detail { get; }
    }

    /// <summary>
    /// Only StartTime gets a value on construction, the local time at that moment. ItemsEngine sets
    /// just Status, so its fetch times stay at their defaults.
    /// </summary>
    public class ClipFetchResult : IClipFetchResult
    {
        public clipStatus Status { get; set; }
        public IList<IClipFetchResult> DataContainerResults { get; set; }
        public DateTime StartTime { get; set; } = DateTime.Now;
        public DateTime FetchStartTime { get; set; }
        public DateTime FetchEndTime { get; set; }
        public int FetchDuration { get; set; }
        public bool CollectStats { get; set; }
        public IWebClientResultDetail Detail { get; set; }
    }
}
