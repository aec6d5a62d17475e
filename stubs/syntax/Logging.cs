// Stand-in for the logging part of the maker's utility library syntax (syntax.Logging, syntax.DbFx.Logging), which can't be had:
// the properties of the data acquisition log events, handed to Serilog's LogContext as enrichers.
using System;
using System.Linq;
using Serilog.Core;
using Serilog.Core.Enrichers;

namespace syntax.Logging
{
    /// <summary>Where the host's sinks write an event.</summary>
    public enum LogTarget { Database }
}

namespace syntax.DbFx.Logging
{
    using syntax.Logging;

    /// <summary>The properties of one log event that a database sink writes into the table of its name.</summary>
    public abstract class SqlLogProperties
    {
        protected SqlLogProperties(string name, LogTarget target, Guid id)
        {
            Name = name;
            Target = target;
            ID = id;
        }

        public string Name { get; }
        public LogTarget Target { get; }
        public Guid ID { get; }

        /// <summary>One enricher per property, under the property's name.</summary>
        public ILogEventEnricher[] ToPropertyEnricherArray()
        {
            return GetType().GetProperties().Select(p => (ILogEventEnricher)new PropertyEnricher(p.Name, p.GetValue(this))).ToArray();
        }
    }

    public class SqlLogPropertiesDataAcquisition : SqlLogProperties
    {
        public SqlLogPropertiesDataAcquisition(string name, LogTarget target, Guid id) : base(name, target, id) { }

        public int RenderProcessType { get; set; }
        public int RenderProcessSource { get; set; }
        public string RenderProcessInitiatorName { get; set; }
        public int RenderProcessInitiatorID { get; set; }
        public int RenderProcessID { get; set; }
        public int CustomerID { get; set; }
        public string InterfaceID { get; set; }
        public string ServiceID { get; set; }
        public int RootChannelID { get; set; }
        public int ParentChannelID { get; set; }
        public int ChannelID { get; set; }
        public int ClipID { get; set; }
        public short Context { get; set; }
        public int TotalDuration { get; set; }
        public int FetchRetries { get; set; }
        public string RequestMethod { get; set; }
        public string RequestProtocol { get; set; }
        public string RequestHost { get; set; }
        public string RequestUrl { get; set; }
        public int RequestPort { get; set; }
        public string RequestContentType { get; set; }
        public long RequestContentLength { get; set; }
        public string RequestContent { get; set; }
        public string RequestContentXml { get; set; }
        public DateTime OperationStart { get; set; }
        public DateTime OperationEnd { get; set; }
    }

    public class SqlLogPropertiesDataAcquisitionDetail : SqlLogProperties
    {
        public SqlLogPropertiesDataAcquisitionDetail(string name, LogTarget target, Guid id) : base(name, target, id) { }

        public int RetryNr { get; set; }
        public string LocalIP { get; set; }
        public int RequestDuration { get; set; }
        public int ResponseDuration { get; set; }
        public int ResponseStatusCode { get; set; }
        public string ResponseContent { get; set; }
        public string ResponseContentXml { get; set; }
        public long ResponseContentLength { get; set; }
        public string ExceptionType { get; set; }
        public string ExceptionMessage { get; set; }
        public int ExceptionStatusCode { get; set; }
        public DateTime OperationDetailStart { get; set; }
        public DateTime OperationDetailEnd { get; set; }
    }
}
