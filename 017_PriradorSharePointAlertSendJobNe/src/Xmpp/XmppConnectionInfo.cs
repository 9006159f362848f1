/*
 * Holds connection timestamps. The creation time is fixed in local time when the object is built;
 * the last read and last send times stay DateTime.MinValue until code in the same assembly sets
 * them.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    public class XmppConnectionInfo
    {
        private DateTime _created = DateTime.Now;
        private DateTime _lastReadCompleted = DateTime.MinValue;
        private DateTime _lastSendCompleted = DateTime.MinValue;

        public XmppConnectionInfo()
        {
        }

        public DateTime Created { get { return _created; } }
        public DateTime LastReadCompleted { get { return _lastReadCompleted; } internal set { _lastReadCompleted = value; } }
        public DateTime LastSendCompleted { get { return _lastSendCompleted; } internal set { _lastSendCompleted = value; } }
    }
}
