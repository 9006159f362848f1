using System;
using System.Xml;
using System.Collections;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.Services;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// A limit that restricts the number of Web users concurrently accessing the software
	/// </summary>
	[Serializable()]
	internal class SessionsLimit : Limit
	{
		/// <summary>
		/// These defaults must match the values the writer omits and the reader restores when an
		/// attribute is missing.
		/// </summary>
		private int _allowed = 1;
		private int _timeout = 60;

#region Object Methods

        /// <summary>
        /// Initializes a new instance of the Sessions limit
        /// </summary>
		public SessionsLimit()
			: base() {
		}

#endregion

#region Public Properties

        /// <summary>
        /// Gets or sets the number of user sessions that will be allowed concurrently
        /// </summary>
        /// <value>The number of allowed concurrent sessions</value>
		public int Allowed {
			get {
				return _allowed;
			}
			set {
				this.ɝ();
				ɽ.ɔ(value, 0, "Allowed");
				if ( _allowed != value ) 
				{
					_allowed = value;
					this.ɑ("Allowed");
				}
			}
		}

        /// <summary>
        /// Gets or sets the number of seconds after its last call that a session still counts as in use
        /// </summary>
		public int Timeout {
			get {
				return _timeout;
			}
			set {
				this.ɝ();		
				ɽ.ɔ(value, 0, "Timeout");
				if ( _timeout != value ) 
				{
					_timeout = value;
					this.ɑ("Timeout");
				}
			}
		}

#endregion

#region ISecureLimit Members

        /// <summary>
        /// Gets the human-friendly description of the limit.
        /// </summary>
        /// <value>A description of the limit.</value>
		public override string Description {
			get {
				return ʊ.ɐ("M_SessionsLimitDescription");
			}
		}

		/// <summary>
		/// Gets the name of the limit
		/// </summary>
		/// <value>A value that will always be "Sessions"</value>
		public override string Name {
			get { return "Sessions"; }
		}

		/// <summary>
        /// Determines whether the limit is valid for software running at that moment
		/// </summary>
		/// <param name="context">Stores information about the current usage context of the software</param>
		/// <returns>One of the <see cref="ValidationResult"/> values</returns>
		public override ValidationResult Validate(ɚ context) {
			if (!this.CheckSessions(context, true)) {
				return ValidationResult.Invalid;
			}
			return base.Validate (context);
		}

		protected bool CheckSessions(ɚ context, bool reportErrors) {
			HttpContext httpContext = context.ɛ();
			HttpSessionState sess = null;
			if ( httpContext != null ) sess = httpContext.Session;
			if ( httpContext == null || sess == null )
			{
				// Outside an HTTP session, the check fails only when the context's q_ is a Control
				// or WebService; other callers pass.
				if ( context.q_ is Control || context.q_ is WebService )
				{
					if (reportErrors) {
						context.ɢ("E_MissionContextOrSession", this);
					}
					return false;
				}
				else
				{
					// Don't care.
					return true;
				}
			}
			// sess.Timeout is in minutes and _timeout is in seconds. A 1-minute session gives 60,
			// which meets the default of 60. ASP.NET must keep sessions at least as long as this
			// limit counts them.
			if ( sess.Timeout * 60 < this._timeout )
			{
				if (reportErrors) {
					context.ɢ("E_SessionTimeoutTooShort", this, ZaltaVex.Licensing.v3.ʍ.ɧ(this._timeout, 3600L, true));
				}
				return false;
			}
            // This table is shared per license and keyed by UniqueId. It maps SessionID to the
            // time the session was last seen.
            System.Collections.Hashtable sessions = this.License.RuntimeState[this.UniqueId] as System.Collections.Hashtable;
			if ( sessions == null )
			{
				sessions = new Hashtable();
                this.License.RuntimeState[this.UniqueId] = sessions;
			}
			if ( sessions[sess.SessionID] == null )
			{
				if ( sessions.Count >= this._allowed )
				{
					// When the table is full, at most one entry is evicted: one whose last-seen
					// time plus _timeout is earlier than now. The break is required because
					// removing a Hashtable key invalidates the enumeration.
					foreach ( string key in sessions.Keys )
					{
						if ( ((System.DateTime)sessions[key]).AddSeconds((double)this._timeout) < context.af_ )
						{
							sessions.Remove(key);
							break;
						}
					}
					// If no entry had expired, the new session is refused.
					if ( sessions.Count >= this._allowed )
					{
						if (reportErrors) {
							context.ɢ("E_TooManySessions", this);
						}
						return false;
					}
				}
				sessions[sess.SessionID] = context.af_;
				return true;
			}
			else
			{
				// A known session refreshes both its own Ping value and its last-seen time.
				sess["Ping"] = context.af_;
				sessions[sess.SessionID] = context.af_;
			}
			return true;
		}

		public override ValidationResult Granted(ɚ context) {
			if (!this.CheckSessions(context, true)) {
				return ValidationResult.Invalid;
			}
			return base.Granted (context);
		}

		public override ɶ ɧ(ɚ context) {
			if (!this.CheckSessions(context, false)) {
				return ɶ.ɑ;
			}
			return base.ɧ (context);
		}

		/// <summary>
        /// Deserializes a limit from an XML reader
		/// </summary>
		/// <param name="xmlReader">The XML reader containing the already-opened &lt;Limit&gt; tag</param>
        protected override bool ɦ(System.Xml.XmlReader xmlReader)
        {
			string allowed = xmlReader.GetAttribute("allowed");
			if ( allowed != null )
			{
				this._allowed = ʍ.ɫ(allowed);
			}
			else
			{
				this._allowed = 1;
			}

			allowed = xmlReader.GetAttribute("timeout");
			if ( allowed != null )
			{
				this._timeout = ʍ.ɫ(allowed);
			}
			else
			{
				this._timeout = 60;
			}

            return ɛ(xmlReader);
        }

		/// <summary>
        /// Serializes the limit to an XML writer
		/// </summary>
		/// <param name="xmlWriter">The XML writer</param>
		/// <param name="target">Specifies the serialization target</param>
        protected override bool ɥ(System.Xml.XmlWriter xmlWriter, ɘ target) {
            // Default values are omitted; the reader restores 1 and 60 when the attributes are
            // missing.
            if (this._allowed != 1)
            {
                xmlWriter.WriteAttributeString("allowed", this._allowed.ToString());
            }
            if (this._timeout != 60)
            {
                xmlWriter.WriteAttributeString("timeout", this._timeout.ToString());
            }
            return true;
        }

#endregion
    }
}
