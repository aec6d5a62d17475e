/*
 * Describes a channel as a read-only view of its identity, distribution sets, inheritance, render
 * result and output locations.
 */
using System.Collections.Generic;

namespace CALLATIA.Structure.Shared.Channels
{
    public interface IChannel
    {
        int ID { get; }
        string ChannelName { get; }
        /// <summary>
        /// The only member of IChannel with a setter.
        /// </summary>
        bool HasSubchannelSlots { get; set; }
        int ChildAggregationMode { get; }
        bool IsSubchannel { get; }
        int DistributionTargetID { get; }
        IList<int> DistributionSets { get; }
        ChannelInheritance Inheritance { get; }
        ChannelRenderResult RenderResult { get; }
        string OutputName { get; }
        string OutputPath { get; }
        string ParentChannelOutputPath { get; }
        string RootChannelOutputPath { get; }
        string TreePath { get; }
    }

    public class ChannelInheritance
    {
        /// <summary>
        /// Starts as an empty list, not null.
        /// </summary>
        public IList<int> DistributionSets { get; set; } = new List<int>();
    }

    public class ChannelRenderResult
    {
        public bool HasContentChanged { get; set; }
    }
}
