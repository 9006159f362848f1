/*
 * Caps how many ASP.NET sessions may use the license at the same time. CanBeGranted keeps a
 * Hashtable in License.RuntimeState under this limit's UniqueId, mapping each session ID to the
 * time it was last seen. A new session is admitted only while fewer than Allowed are tracked,
 * after at most one entry idle longer than Timeout seconds is evicted. Validate, Granted and
 * CouldBeGranted all run this same check, and each call updates the caller's timestamp. Without a
 * session the check passes unless the sandboxed object is a web control or web service.
 */
namespace ZaltaVex.Licensing.v3
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Xml;

    /// <summary>
    /// Represents a Sessions Limit.
    /// </summary>
    /// <remarks>
    /// <para>This Limit limits based on the number of Sessions of a Web application.</para>
    /// </remarks>
    [Serializable]
    internal class SessionsLimit : Limit
    {
        /// <summary>
        /// Default of one session, matching what OnLoadXml uses and OnSaveXml omits.
        /// </summary>
        private int allowed = 1;
        /// <summary>
        /// Idle time in seconds after which a tracked session can be evicted. The default of 60 is
        /// also the value OnLoadXml assumes and OnSaveXml omits.
        /// </summary>
        private int timeout = 60;

        /// <summary>
        /// Initializes a new instance of the <see cref="SessionsLimit"/> class.
        /// </summary>
        /// <remarks>
        /// <para>By default the <see cref="SessionsLimit.Allowed"/> property is set to
        /// 1 and the <see cref="SessionsLimit.Timeout"/> to 60 seconds.</para>
        /// </remarks>
        public SessionsLimit()
        { }

        /// <summary>
        /// Gets or sets the maximum number of concurrent sessions.
        /// </summary>
        public int Allowed
        {
            get { return allowed; }
            set
            {
                this.EnsureMutable();

                Guard.ThrowIfNotGreaterThan(value, 0, "Allowed");

                if (this.allowed != value)
                {
                    this.allowed = value;
                    this.OnItemChanged("Allowed");
                }
            }
        }

        /// <summary>
        /// Gets or sets the maximum time (in seconds) allowed for a session
        /// to be inactive before it shuts down.
        /// </summary>
        /// <remarks>
        /// <para>The concurrent number of active clients in the past <see cref="Timeout"/>
        /// seconds can not be greater than the specified <see cref="Allowed"/> property.</para>
        /// </remarks>
        public int Timeout
        {
            get { return timeout; }
            set
            {
                this.EnsureMutable();

                Guard.ThrowIfNotGreaterThan(value, 0, "Timeout");

                if (this.timeout != value)
                {
                    this.timeout = value;
                    this.OnItemChanged("Timeout");
                }
            }
        }

        /// <summary>
        /// Returns the description for this <see cref="Limit"/> type.
        /// </summary>
        public override string Description
        {
            get
            {
                return LicenseLog.Format("M_SessionsLimitDescription", new object[0]);
            }
        }

        /// <summary>
        /// Returns the name for this <see cref="Limit"/> type.
        /// </summary>
        public override string Name
        {
            get
            {
                return "Sessions";
            }
        }

        /// <summary>
        /// This method is called when it is time for the <see cref="Limit"/>
        /// to validate itself.
        /// </summary>
        /// <param name="context"></param>
        /// <returns>Valid if the validation succeeded, or Invalid if it should not.</returns>
        public override ValidationResult Validate(LicenseContext2 context)
        {
            if (!this.CanBeGranted(context, true))
            {
                return ValidationResult.Invalid;
            }

            return base.Validate(context);
        }

        /// <summary>
        /// Returns false when a web component lacks a session, when the ASP.NET session timeout is
        /// shorter than Timeout, or when all slots are held by sessions that are still active.
        /// Otherwise it records the session and returns true. Messages are added only when
        /// throwException is true, but the table is updated on every successful call.
        /// </summary>
        protected bool CanBeGranted(LicenseContext2 context, bool throwException)
        {
            System.Web.HttpContext web = context.GetHttpContext();
            System.Web.SessionState.HttpSessionState session = null;

            if (web != null)
            {
                session = web.Session;
            }

            // No HTTP context, or no session state for the request: non-web callers pass, but web
            // controls and web services fail because they cannot be counted.
            if (web == null || session == null)
            {
                if (context.SandboxedObject is System.Web.UI.Control || context.SandboxedObject is System.Web.Services.WebService)
                {
                    if (throwException)
                    {
                        context.AddLicenseInvalidMessage("E_MissionContextOrSession", this);
                    }

                    return false;
                }

                return true;
            }

            // HttpSessionState.Timeout is in minutes and the limit's Timeout is in seconds, hence
            // the factor of 60. For example, a 20-minute session gives 1200, which passes a
            // Timeout of 60 but fails a Timeout of 1800.
            if (session.Timeout * 60 < Timeout)
            {
                if (throwException)
                {
                    context.AddLicenseInvalidMessage("E_SessionTimeoutTooShort", this, XmlValueConverter.FormatDuration(Timeout, 3600L, true));
                }

                return false;
            }

            // The table lives in the license's shared runtime state, so every call for this limit
            // counts against the same set of sessions. It is created on first use.
            Hashtable h = License.RuntimeState[UniqueId] as Hashtable;

            if (h == null)
            {
                h = new Hashtable();
                License.RuntimeState[UniqueId] = h;
            }

            if (h[session.SessionID] == null)
            {
                // When full, it looks for one entry whose last-seen time plus timeout is earlier
                // than now and removes it. Example: Allowed 2, Timeout 60, entries last seen
                // 10:00:00 and 10:00:50, now 10:01:30; the first is stale and removed, so the new
                // session fits.
                if (h.Count >= allowed)
                {
                    foreach (string s in h.Keys)
                    {
                        if (((DateTime)h[s]).AddSeconds(this.timeout) < context.Now)
                        {
                            h.Remove(s);
                            // Leaving the loop right after Remove is required, because changing a
                            // Hashtable while enumerating it makes the enumerator throw.
                            break;
                        }
                    }

                    if (h.Count >= this.allowed)
                    {
                        if (throwException)
                        {
                            context.AddLicenseInvalidMessage("E_TooManySessions", this);
                        }

                        return false;
                    }
                }

                // The new session takes a slot and is stamped with the current time.
                h[session.SessionID] = context.Now;
            }
            else
            {
                // A session already being tracked writes a "Ping" value into its own session
                // state.
                session["Ping"] = context.Now;
            }

            // Refreshes the last-seen time on every successful pass, for both new and existing
            // sessions.
            h[session.SessionID] = context.Now;

            return true;
        }

        /// <summary>
        /// This method is called to validate if a <see cref="Limit"/> has
        /// been granted.
        /// </summary>
        /// <param name="context"></param>
        /// <returns>Valid if it has been granted, or Invalid if it has not.</returns>
        public override ValidationResult Granted(LicenseContext2 context)
        {
            if (!this.CanBeGranted(context, true))
            {
                return ValidationResult.Invalid;
            }

            return base.Granted(context);
        }

        /// <summary>
        /// Method that does quick checks to see if the <see cref="Limit"/>
        /// might not be granted.
        /// </summary>
        /// <param name="context"></param>
        /// <returns>NotValid if it certainly will not be granted, otherwise
        /// the base result.</returns>
        public override RetryPolicy CouldBeGranted(LicenseContext2 context)
        {
            // The silent check still admits and stamps the session, just as the other two callers
            // do.
            if (!this.CanBeGranted(context, false))
            {
                return RetryPolicy.NotValid;
            }

            return base.CouldBeGranted(context);
        }

        /// <summary>
        /// Reconstitutes this <see cref="Limit"/> from an XML stream.
        /// </summary>
        /// <param name="reader"></param>
        protected override bool OnLoadXml(XmlReader reader)
        {
            string s = reader.GetAttribute("allowed");
            if (s != null)
            {
                // A loaded value goes straight to the field without the positive-value check done
                // by the setter.
                this.allowed = XmlValueConverter.ParseInt32(s);
            }
            else
            {
                this.allowed = 1;
            }

            s = reader.GetAttribute("timeout");
            if (s != null)
            {
                this.timeout = XmlValueConverter.ParseInt32(s);
            }
            else
            {
                this.timeout = 60;
            }

            // This element has no children of its own, so the remaining reading is handed to the
            // base loader.
            return this.OnLoadBase(reader);
        }
        /// <summary>
        /// Saves this <see cref="Limit"/> to the specified XML stream.
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="filter"></param>
        protected override bool OnSaveXml(XmlWriter writer, SyncState filter)
        {
            // Default values are left out so that OnLoadXml restores them when the attribute is
            // missing.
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
