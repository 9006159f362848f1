// Stand-in for SharePoint's legacy web part connections (Microsoft.SharePoint.WebPartPages.Communication) that the
// Resource Utilization web part (041) consumes a filter through: the filter-consumer interface, its event data and
// the WebPart members a connectable part overrides. The host makes no legacy connections; a caller (a test) sets the
// filter through the interface. Not SharePoint.
namespace Microsoft.SharePoint.WebPartPages.Communication
{
    using System;

    public enum ConnectionRunAt { None = 0, Server = 1, Client = 2, ServerAndClient = 3 }

    public class InitEventArgs : EventArgs
    {
        /// <summary>SharePoint's FilterConsumerInitEventArgs derives from InitEventArgs; 056's stand-in declares it on EventArgs.</summary>
        public static implicit operator InitEventArgs(FilterConsumerInitEventArgs args) { return new InitEventArgs(); }
    }

    public class SetFilterEventArgs : EventArgs
    {
        public string FilterExpression { get; set; }
    }

    public interface IFilterConsumer
    {
        event FilterConsumerInitEventHandler FilterConsumerInit;
        void SetFilter(object sender, SetFilterEventArgs setFilterEventArgs);
        void ClearFilter(object sender, EventArgs e);
        void NoFilter(object sender, EventArgs e);
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    using Microsoft.SharePoint.WebPartPages.Communication;

    public partial class WebPart
    {
        public virtual void EnsureInterfaces() { }
        public virtual ConnectionRunAt CanRunAt() { return ConnectionRunAt.Server; }
        public virtual void PartCommunicationConnect(string interfaceName, WebPart connectedPart, string connectedInterfaceName, ConnectionRunAt runAt) { }
        public virtual void PartCommunicationInit() { }
        public virtual InitEventArgs GetInitEventArgs(string interfaceName) { return null; }
        protected void RegisterInterface(string interfaceName, string interfaceType, int maxConnections, ConnectionRunAt runAtOptions,
            object interfaceObject, string interfaceClientReference, string menuLabel, string description, bool allowCrossPageConnection) { }
    }
}
