using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    /// <summary>
    /// Holds connection timestamps that only code in this assembly can set; outside callers can
    /// only read them. Each setter overwrites the previous value, so repeated events keep only the
    /// latest time.
    /// </summary>
    public class SmppConnectionInfo
    {
        #region Fields

        /// <summary>
        /// All times are local DateTime.Now, so intervals measured across a daylight-saving change
        /// can be off by an hour.
        /// </summary>
        private DateTime created = DateTime.Now;
        /// <summary>
        /// DateTime.MinValue marks an event that has not happened yet, so Opened, Bound and Closed
        /// can be tested against it.
        /// </summary>
        private DateTime opened = DateTime.MinValue;
        private DateTime bound = DateTime.MinValue;
        private DateTime closed = DateTime.MinValue;
        /// <summary>
        /// These four start at construction time rather than MinValue, so before any traffic they
        /// equal roughly Created and cannot be told apart from a real event.
        /// </summary>
        private DateTime lastCommandSent = DateTime.Now;
        private DateTime lastCommandReceived = DateTime.Now;
        private DateTime dataBeginSend = DateTime.Now;
        private DateTime dataBeginReceive = DateTime.Now;

        #endregion Fields

        internal SmppConnectionInfo() { }

        internal void SetOpened()
        {
            opened = DateTime.Now;
        }

        internal void SetBound()
        {
            bound = DateTime.Now;
        }

        internal void SetClosed()
        {
            closed = DateTime.Now;
        }

        internal void SetLastCommandSent()
        {
            lastCommandSent = DateTime.Now;
        }

        internal void SetLastCommandReceived()
        {
            lastCommandReceived = DateTime.Now;
        }

        internal void SetDataBeginSend()
        {
            dataBeginSend = DateTime.Now;
        }

        internal void SetDataBeginReceive()
        {
            dataBeginReceive = DateTime.Now;
        }

        /// <summary>
        /// Get the date/time this SmppClient was created.
        /// </summary>
        public DateTime Created { get { return created; } }

        /// <summary>
        /// Get the date/time the connection was opened.
        /// </summary>
        public DateTime Opened { get { return opened; } }

        /// <summary>
        /// Get the date/time the connection was bound to an ESME.
        /// </summary>
        public DateTime Bound { get { return bound; } }

        /// <summary>
        /// Get the date/time the connection was closed.
        /// </summary>
        public DateTime Closed { get { return closed; } }

        /// <summary>
        /// Get the date/time of the last command sent.
        /// </summary>
        public DateTime LastCommandSent { get { return lastCommandSent; } }

        /// <summary>
        /// Get the date/time of the last command received.
        /// </summary>
        public DateTime LastCommandReceived { get { return lastCommandReceived; } }

        /// <summary>
        /// Get the time when sending of data begin
        /// </summary>
        public DateTime DataBeginSend { get { return dataBeginSend; } }

        /// <summary>
        /// Get the time receiving of data begin
        /// </summary>
        public DateTime DataBeginReceive { get { return dataBeginReceive; } }
    }
}
