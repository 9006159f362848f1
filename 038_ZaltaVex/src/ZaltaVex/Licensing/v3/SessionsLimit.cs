/*
 * Caps how many ASP.NET sessions may use a license at the same time. CheckSession keeps a
 * Hashtable in the license's RuntimeState, keyed by this limit's UniqueId, that maps each session
 * ID to the time it was last seen. A new session is let in only while the table holds fewer than
 * Allowed entries, after at most one entry idle longer than Timeout seconds is removed. Validate
 * and Granted report errors when a session is turned away, Peek does not, and each goes on to the
 * base class only when the check passes.
 */
using LicenseContext = ZaltaVex.Licensing.v3.SecureLicenseContext;
using ExpirationHandler = ZaltaVex.Licensing.v3.CollectionEventHandler;
using ActivationHandler = ZaltaVex.Licensing.v3.ChangeEventHandler;
using ActivationEventArgs = ZaltaVex.Licensing.v3.ChangeEventArgs;
using ChangedEventArgs = ZaltaVex.Licensing.v3.CollectionEventArgs;
using LicenseValidator = ZaltaVex.Licensing.v3.SecureLicenseManager;
using ExtensionForm = ZaltaVex.Licensing.v3.AsyncValidationRequest;
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Collections;
    using System.Web;
    using System.Web.Services;
    using System.Web.SessionState;
    using System.Web.UI;
    using System.Xml;

    [Serializable]
    public class SessionsLimit : Limit
    {
        /// <summary>
        /// Defaults of one session and 60 seconds; WriteToXml leaves out values equal to these, and
        /// ReadFromXml puts them back when an attribute is missing.
        /// </summary>
        private int allowed = 1;
        private int timeout = 60;

        public SessionsLimit()
        {
        }

        public int Allowed
        {
            get
            {
                return this.allowed;
            }
            set
            {
                this.AssertNotReadOnly();
                Check.GreaterThanEqual(value, 0, "Allowed");
                if (this.allowed != value)
                {
                    this.allowed = value;
                    this.OnChanged("Allowed");
                }
            }
        }

        public int Timeout
        {
            get
            {
                return this.timeout;
            }
            set
            {
                this.AssertNotReadOnly();
                Check.GreaterThanEqual(value, 0, "Timeout");
                if (this.timeout != value)
                {
                    this.timeout = value;
                    this.OnChanged("Timeout");
                }
            }
        }

        public override string Description
        {
            get
            {
                return SR.GetString("M_SessionsLimitDescription", new object[0]);
            }
        }

        public override string Name
        {
            get
            {
                return "Sessions";
            }
        }

        public override ValidationResult Validate(LicenseContext context)
        {
            if (!this.CheckSession(context, true))
            {
                return ValidationResult.Invalid;
            }
            return base.Validate(context);
        }

        protected bool CheckSession(LicenseContext context, bool reportErrors)
        {
            HttpContext httpContext = context.GetHttpContext();
            HttpSessionState session = null;
            if (httpContext != null)
            {
                session = httpContext.Session;
            }
            if ((httpContext == null) || (session == null))
            {
                if ((context.IsServiceRequest is Control) || (context.IsServiceRequest is WebService))
                {
                    if (reportErrors)
                    {
                        context.ReportError("E_MissionContextOrSession", this, new object[0]);
                    }
                    return false;
                }
                return true;
            }
            // session.Timeout is in minutes, so it is turned into seconds before the comparison. A
            // 20-minute session gives 1200, which passes the default Timeout of 60, while a
            // session that expires sooner than Timeout seconds is rejected.
            if ((session.Timeout * 60) < this.Timeout)
            {
                if (reportErrors)
                {
                    context.ReportError("E_SessionTimeoutTooShort", this, new object[] { Toolbox.FormatSeconds(this.Timeout, 3600L, true) });
                }
                return false;
            }
            // The table lives in the license's RuntimeState under UniqueId, so separate limits
            // keep separate tables; it is created on first use.
            Hashtable sessions = base.License.RuntimeState[base.UniqueId] as Hashtable;
            if (sessions == null)
            {
                sessions = new Hashtable();
                base.License.RuntimeState[base.UniqueId] = sessions;
            }
            if (sessions[session.SessionID] == null)
            {
                // A full table gets one chance to free a place: the first entry whose last-seen
                // time plus Timeout is earlier than now is removed. Example with Allowed 1 and
                // Timeout 60: an entry last seen 90 seconds ago is removed and the new session is
                // let in, but one seen 30 seconds ago leads to E_TooManySessions.
                if (sessions.Count >= this.allowed)
                {
                    foreach (string sessionId in sessions.Keys)
                    {
                        if (((DateTime) sessions[sessionId]).AddSeconds((double) this.timeout) < context.CurrentDateAndTime)
                        {
                            sessions.Remove(sessionId);
                            // The break stops enumerating right after Remove, because a Hashtable
                            // cannot be changed while its keys are being enumerated; so at most
                            // one stale entry is freed per call.
                            break;
                        }
                    }
                    if (sessions.Count >= this.allowed)
                    {
                        if (reportErrors)
                        {
                            context.ReportError("E_TooManySessions", this, new object[0]);
                        }
                        return false;
                    }
                }
                sessions[session.SessionID] = context.CurrentDateAndTime;
                return true;
            }
            // A session already in the table is always let in; its last-seen time is refreshed,
            // and a Ping value is written into the ASP.NET session state.
            session["Ping"] = context.CurrentDateAndTime;
            sessions[session.SessionID] = context.CurrentDateAndTime;
            return true;
        }

        public override ValidationResult Granted(LicenseContext context)
        {
            if (!this.CheckSession(context, true))
            {
                return ValidationResult.Invalid;
            }
            return base.Granted(context);
        }

        public override PeekResult Peek(LicenseContext context)
        {
            if (!this.CheckSession(context, false))
            {
                return PeekResult.Invalid;
            }
            return base.Peek(context);
        }

        /// <summary>
        /// Missing attributes bring back the defaults of 1 and 60, matching WriteToXml, which
        /// leaves them out; the base class then reads the child limits.
        /// </summary>
        protected override bool ReadFromXml(System.Xml.XmlReader reader)
        {
            string value = reader.GetAttribute("allowed");
            if (value != null)
            {
                this.allowed = Toolbox.FastParseInt32(value);
            }
            else
            {
                this.allowed = 1;
            }
            value = reader.GetAttribute("timeout");
            if (value != null)
            {
                this.timeout = Toolbox.FastParseInt32(value);
            }
            else
            {
                this.timeout = 60;
            }
            return base.ReadChildLimits(reader);
        }

        protected override bool WriteToXml(XmlWriter writer, LicenseSaveType context)
        {
            if (this.allowed != 1)
            {
                writer.WriteAttributeString("allowed", this.allowed.ToString());
            }
            if (this.timeout != 60)
            {
                writer.WriteAttributeString("timeout", this.timeout.ToString());
            }
            return true;
        }
    }
}
