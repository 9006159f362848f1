/*
 * Records local-clock timestamps for the stages of an SMPP connection's life and its latest
 * traffic. Code in the same assembly stamps each moment with a Mark method, and callers read it
 * through a matching read-only property. Nothing enforces an order between the Mark calls, and no
 * locking guards the fields.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Smpp
{
    /// <summary>
    /// Specifies SMPP connection information.
    /// </summary>
    public class SmppConnectionInfo
    {
        /// <summary>
        /// Set once when the object is built. No Mark method changes it afterwards.
        /// </summary>
        private DateTime m_Created = DateTime.Now;
        /// <summary>
        /// Opened, Bound and Closed stay at DateTime.MinValue until their Mark call, so comparing
        /// against MinValue shows whether that stage has happened yet.
        /// </summary>
        private DateTime m_Opened = DateTime.MinValue;
        private DateTime m_Bound = DateTime.MinValue;
        private DateTime m_Closed = DateTime.MinValue;
        /// <summary>
        /// These four activity stamps start at construction time, not MinValue, so before any
        /// traffic they read roughly equal to Created.
        /// </summary>
        private DateTime m_LastCommandSent = DateTime.Now;
        private DateTime m_LastCommandReceived = DateTime.Now;
        private DateTime m_BeginSendData = DateTime.Now;
        private DateTime m_BeginReceiveData = DateTime.Now;

        /// <summary>
        /// Being internal, only code in this assembly can create an instance.
        /// </summary>
        internal SmppConnectionInfo()
        {
        }

        /// <summary>
        /// Each Mark call overwrites the earlier value, so repeated calls keep only the latest
        /// moment.
        /// </summary>
        internal void MarkOpened()
        {
            m_Opened = DateTime.Now;
        }
        internal void MarkBound()
        {
            m_Bound = DateTime.Now;
        }
        internal void MarkClosed()
        {
            m_Closed = DateTime.Now;
        }
        internal void MarkLastCommandSent()
        {
            m_LastCommandSent = DateTime.Now;
        }
        internal void MarkLastCommandReceived()
        {
            m_LastCommandReceived = DateTime.Now;
        }
        internal void MarkDataBeginSend()
        {
            m_BeginSendData = DateTime.Now;
        }
        internal void MarkDataBeginReceive() 
        {
            m_BeginReceiveData = DateTime.Now;
        }

        /// <summary>
        /// Moment the connection has been created.
        /// </summary>
        public DateTime Created
        {
            get
            {
                return m_Created;
            }
        }

        /// <summary>
        /// Moment the connection has been opened.
        /// </summary>
        public DateTime Opened
        {
            get
            {
                return m_Opened;
            }
        }

        /// <summary>
        /// Moment when the connection has been binded.
        /// </summary>
        public DateTime Bound
        {
            get
            {
                return m_Bound;
            }            
        }

        /// <summary>
        /// Moment the connection has been closed.
        /// </summary>
        public DateTime Closed
        {
            get
            {
                return m_Closed;
            }            
        }

        /// <summary>
        /// Returns the last MarkLastCommandSent time, or the construction time if that method was
        /// never called.
        /// </summary>
        public DateTime LastCommandSent
        {
            get
            {
                return m_LastCommandSent;
            }            
        }

        public DateTime LastCommandReceived
        {
            get
            {
                return m_LastCommandReceived;
            }
        }

        public DateTime DataBeginSend
        {
            get
            {
                return m_BeginSendData;
            }
        }

        /// <summary>
        /// Returns the construction time until MarkDataBeginReceive has run.
        /// </summary>
        public DateTime DataBeginReceive
        {
            get
            {
                return m_BeginReceiveData;
            }
        }
    }
}
