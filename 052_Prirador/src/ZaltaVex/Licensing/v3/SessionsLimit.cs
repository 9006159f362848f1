/*
 * Caps how many ASP.NET sessions may use a license at once, tracking each session's last-seen
 * time. CheckSessionLimit keeps a Hashtable from SessionID to time stamp in the license's
 * RuntimeState under this limit's UniqueId, so every check against the same license shares one
 * count. A new session is admitted when there is room, or after one entry idle longer than Timeout
 * seconds is removed; a known session only has its time refreshed. Validate and Granted raise
 * errors through the context, while StateQuery only reports Invalid.
 */
using System;
using System.Collections;
using System.Web.SessionState;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Controls the limit of the number of concurrent sessions on which a solution can run. 
	/// </summary>
	[Serializable]
	internal class SessionsLimit : Limit
	{
		/// <summary>
		/// Defaults to one session and a 60-second idle window; ReadFromXml restores these when the
		/// attributes are missing, and WriteToXml omits them.
		/// </summary>
		private int allowed = 1;
		private int scavengeTimeout = 60;

		/// <summary>
		/// Constructor. Sets the default limit and timeout.
		/// </summary>
		public SessionsLimit() {}

		/// <summary>
		/// Gets/sets the limit.
		/// </summary>
		public int Allowed
		{
			get
			{
				return this.allowed;
			}
			set
			{
                this.CheckModify();
                // Zero or negative counts are rejected before the value changes.
                ArgumentValidator.ThrowIfNotGreater(value, 0, "Allowed");
				if (this.allowed != value)
				{
					this.allowed = value;
                    this.ChildChanged("Allowed");
                }
			}
		}
		/// <summary>
		/// Gets/sets the session timeout to use in calculating whether a client is still connected.
		/// </summary>
		public int Timeout
		{
			get
			{
				return this.scavengeTimeout;
			}
			set
			{
                this.CheckModify();
                ArgumentValidator.ThrowIfNotGreater(value, 0, "Timeout");
                if (this.scavengeTimeout != value)
				{
					this.scavengeTimeout = value;
                    this.ChildChanged("Timeout");
                }
			}
		}

		#region Limit Overrides
		/// <summary>
		/// Gets a description of the limit.
		/// </summary>
		public override string Description
		{
			get
			{
                return ResourceStrings.GetString("M_SessionsLimitDescription");
			}
		}

		/// <summary>
		/// Returns the name of the limit.
		/// </summary>
		public override string Name
		{
			get
			{
				return "Sessions";
			}
		}

		/// <summary>
		/// Validates the limit.
		/// </summary>
		/// <param name="context">The context provided to the exception.</param>
		/// <returns>A boolean indicating whether the limit is in compliance.</returns>
		public override ValidationResult Validate(ValidationContext context)
		{
			 if (!this.CheckSessionLimit(context, true))
				 return ValidationResult.Invalid;
			 return base.Validate (context);
		}
        
		/// <summary>
		/// Validates the limit.
		/// </summary>
		/// <param name="context">The context provided to the exception.</param>
		/// <returns>A boolean indicating whether the limit is in compliance.</returns>
		protected bool CheckSessionLimit(ValidationContext context, bool throwError)
		{
            System.Web.HttpContext httpContext = context.GetHttpContext();
            HttpSessionState session = null;
            if (httpContext != null)
                session = httpContext.Session;
			// Without an HTTP context or session state, the check fails only when the root object
			// is a web Control or WebService; any other caller passes without counting.
			if (httpContext == null || session == null)
			{
                if (context.RootObject is System.Web.UI.Control || context.RootObject is System.Web.Services.WebService)
                {
                    if (throwError)
                        context.ThrowError("E_MissionContextOrSession", this);
                    return false;
                }
                return true;
			}
            
			// session.Timeout is in minutes and the limit's Timeout in seconds. Example: a
			// 1-minute session with Timeout 90 gives 60 < 90, so the check fails.
			if (session.Timeout * 60 < this.Timeout)
			{
                if (throwError)
                    context.ThrowError("E_SessionTimeoutTooShort", this, ValueConverter.TimeToString(this.Timeout, 3600, true));
                return false;
			}
            
			// The table is created on first use and stored back so later checks find the same
			// instance.
			Hashtable activeSessions = this.License.RuntimeState[this.UniqueId] as Hashtable;
			if (activeSessions == null)
			{
				activeSessions = new Hashtable();
				this.License.RuntimeState[this.UniqueId] = activeSessions;
			}
            if (activeSessions[session.SessionID] == null)
            {
                // When the table is full, it is scanned for a stale entry, meaning its last time
                // plus the timeout is earlier than the context time. Example: allowed 2, timeout
                // 60, entries at 10:00:00 and 10:00:50, checked at 10:01:30: the first entry is
                // stale, so it is removed and the new session gets in.
                if (activeSessions.Count >= this.allowed)
                {
                    // Scavenge the hashtable
                    foreach (string key in activeSessions.Keys)
                    {
                        if (((DateTime)activeSessions[key]).AddSeconds(this.scavengeTimeout) < context.TimeStamp)
                        {
                            activeSessions.Remove(key);
                            // Only the first stale entry is removed, and leaving the loop right
                            // away keeps the enumeration from continuing over a changed table.
                            break;
                        }
                    }
                    if (activeSessions.Count >= this.allowed)
                    {
                        if (throwError)
                            context.ThrowError("E_TooManySessions", this);
                        return false;
		            }
                }
                // The admitted session is recorded with the context time so later checks treat it
                // as known.
                activeSessions[session.SessionID] = context.TimeStamp;
            }
            else
            {
                // Add the ping value
                session["Ping"] = context.TimeStamp;
                // Refreshing the time keeps an active session from being scavenged; a "Ping" value
                // is also written into the session itself.
                activeSessions[session.SessionID] = context.TimeStamp;
			}

			return true;
		}

		/// <summary>
		/// Determines the state of the license for this limit.
		/// </summary>
		/// <param name="context">The validation context.</param>
		/// <returns>Returns the state of the feature.</returns>
		public override ValidationResult Granted(ValidationContext context)
		{
			 // Runs the same counting check as Validate before the inherited granted logic, so a
			 // call here can also admit a session.
			 if (!this.CheckSessionLimit(context, true))
				return ValidationResult.Invalid;
			 return base.Granted (context);
        }

        /// <summary>
        /// Returns the state of the limit, as well as the useful quantity and remaining quantity, based on this limit's quantity, unit, and quota.
        /// </summary>
        /// <param name="context">Contains the state against which the limit should be validated.</param>
        /// <returns>The state of the limit as well as additional information.</returns>
        public override LimitStatus StateQuery(ValidationContext context)
        {
            // Same check without raising errors; it still records or refreshes the session.
            if (!this.CheckSessionLimit(context, false))
                return LimitStatus.Invalid;
            return base.StateQuery (context);
		}

		/// <summary>
		/// Loads the license values from an XML node.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
            // Load std attributes.
            string attrib = reader.GetAttribute("allowed");
            if (attrib != null)
                this.allowed = ValueConverter.ParseInt(attrib);
            else
                this.allowed = 1;

            attrib = reader.GetAttribute("timeout");
            if (attrib != null)
                this.scavengeTimeout = ValueConverter.ParseInt(attrib);
            else
    			this.scavengeTimeout = 60;

			// Only attributes are read here; nested elements are handed to the child-limit reader.
			return this.ReadChildLimits(reader);
		}
 
		/// <summary>
		/// Saves the license values to an XML node.
		/// </summary>
		protected override bool WriteToXml(XmlWriter writer, SaveMode type)
		{
            // Save std attributes.
            if (this.allowed != 1)
                writer.WriteAttributeString("allowed", this.allowed.ToString());
            // Attributes are written only when they differ from the defaults, which the reader
            // assumes when they are absent.
            if (this.scavengeTimeout != 60)
                writer.WriteAttributeString("timeout", this.scavengeTimeout.ToString());

			return true;
		}
		#endregion Limit Overrides
	}
}
