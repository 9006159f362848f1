using System;

namespace Prirador.Sharepoint.Activities.Net.Xmpp
{
    /// <summary>
    /// Created is taken when this object is built, with the connection object, not at socket open.
    /// DateTime.MinValue means no read or send has been recorded yet.
    /// </summary>
    public class XmppConnectionInfo
    {
        private DateTime mConnectionCreated = System.DateTime.Now;
        private DateTime mLastReadCompleted = DateTime.MinValue;
        private DateTime mLastSendCompleted = DateTime.MinValue;

        public XmppConnectionInfo()
        {
        }

        /// <summary>
        /// Time when connection was actually created
        /// </summary>
        public DateTime Created
        {
            get { return mConnectionCreated; }
        }

        /// <summary>
        /// Time of last read. 
        /// </summary>
        public DateTime LastReadCompleted
        {
            get { return mLastReadCompleted; }
            internal set { mLastReadCompleted = value; }
        }

        /// <summary>
        /// Time of last send.
        /// </summary>
        public DateTime LastSendCompleted
        {
            get { return mLastSendCompleted; }
            internal set { mLastSendCompleted = value; }
        }
    }
}
