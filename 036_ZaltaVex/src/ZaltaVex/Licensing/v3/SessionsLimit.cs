/*
 * Limits how many distinct ASP.NET sessions may use a license at once, keeping a table of session
 * ids and last-seen times in the license's shared runtime state. Validate, Granted and Evaluate
 * each run CheckSession before deferring to the base limit; Evaluate passes false so no exceptions
 * are recorded. Allowed and Timeout are read from the allowed and timeout XML attributes,
 * defaulting to 1 session and 60 seconds.
 */
using System;
using System.Web;
using System.Xml;
using System.Collections;
using System.Web.UI;
using System.Web.Services;
using System.Web.SessionState;

namespace ZaltaVex.Licensing.v3 {
	[Serializable]
	class SessionsLimit: Limit {
		/// <summary>
		/// Maximum number of tracked sessions; a tracked session keeps its slot until it has been
		/// idle longer than _timeout seconds.
		/// </summary>
		int _allowed = 1;
		int _timeout = 60;

		public SessionsLimit() : base() { }

		public int Allowed {
			get { return _allowed; }
			set {
				CheckSealed();
				LicenseEnvironment.CheckMinimum(value, 0, "Allowed");
				if (_allowed != value) {
					_allowed = value;
					CheckLicenseDecrease("Allowed");
				}
			}
		}

		public int Timeout {
			get { return _timeout; }
			set {
				CheckSealed();
				LicenseEnvironment.CheckMinimum(value, 0, "Timeout");
				if (_timeout != value) {
					_timeout = value;
					CheckLicenseDecrease("Timeout");
				}
			}
		}

		public override string Description {
			get { return ErrorMessages.GetString("M_SessionsLimitDescription", new object[0]); }
		}

		public override string Name {
			get { return "Sessions"; }
		}

		public override ValidationResult Validate(LicenseSession context) {
			if (!CheckSession(context, true)) {
				return ValidationResult.Invalid;
			}
			return base.Validate(context);
		}

		protected bool CheckSession(LicenseSession context, bool allowExceptions) {
			HttpContext httpContext = context.HttpContext();

			HttpSessionState session = null;
			if (httpContext != null) { session = httpContext.Session; }
			// With no HTTP context or session, only Control and WebService targets fail; any other
			// target passes without being tracked.
			if (httpContext == null || session == null) {
				if (context.ValidationTarget is Control || context.ValidationTarget is WebService) {
					if (allowExceptions) { context.AddException("E_MissionContextOrSession", this, new object[0]); }
					return false;
				}
				return true;
			}

			// ASP.NET session Timeout is in minutes, so it is converted to seconds; for example, a
			// 20-minute session gives 1200, which fails a Timeout of 3600.
			if (session.Timeout * 60 < Timeout) {
				if (allowExceptions) { context.AddException("E_SessionTimeoutTooShort", this, new object[] { global::LicenseEnvironment.IntervalToString(Timeout, 3600L, true) }); }
				return false;
			}

			// Maps session id to last-seen time under this limit's UniqueId and is created on
			// first use.
			Hashtable sessions = License.RuntimeState[UniqueId] as Hashtable;
			if (sessions == null) {
				sessions = new Hashtable();
				License.RuntimeState[UniqueId] = sessions;
			}

			if (sessions[session.SessionID] == null) {
				if (sessions.Count >= _allowed) {
					// Frees at most one slot per call, such as a session last seen 90 s ago when
					// the timeout is 60; the break right after Remove stops the loop before the
					// enumerator of the changed Hashtable is advanced.
					foreach (string id in sessions.Keys) { // Kick out dead session if any
						if (!(((DateTime)sessions[id]).AddSeconds(_timeout) >= context.Now)) {
							sessions.Remove(id);
							break;
						}
					}
					if (sessions.Count >= _allowed) {
						if (allowExceptions) { context.AddException("E_TooManySessions", this, new object[0]); }
						return false;
					}
				}
				sessions[session.SessionID] = context.Now;
			} else {
				// A session that is already tracked only refreshes its last-seen time, which is
				// also stored in the session itself.
				session["Ping"] = context.Now;
				sessions[session.SessionID] = context.Now;
			}
			return true;
		}

		public override ValidationResult Granted(LicenseSession context) {
			if (!CheckSession(context, true)) {
				return ValidationResult.Invalid;
			}
			return base.Granted(context);
		}

		public override EvaluationResult Evaluate(LicenseSession context) {
			if (!CheckSession(context, false)) {
				return EvaluationResult.None;
			}
			return base.Evaluate(context);
		}

		protected override bool ReadAttributes(XmlReader reader) {
			string attributeValue = reader.GetAttribute("allowed");
			// Missing attributes fall back to the defaults instead of keeping the current values.
			if (attributeValue != null) { _allowed = global::LicenseEnvironment.ParseInt32(attributeValue); } else { _allowed = 1; }
			attributeValue = reader.GetAttribute("timeout");
			if (attributeValue != null) { _timeout = global::LicenseEnvironment.ParseInt32(attributeValue); } else { _timeout = 60; }
			return ReadChildren(reader);
		}

		protected override bool WriteAttributes(XmlWriter writer, SerializationContext mode) {
			// Default values are not written, which matches the defaults ReadAttributes applies
			// when an attribute is absent.
			if (_allowed != 1) { writer.WriteAttributeString("allowed", _allowed.ToString()); }
			if (_timeout != 60) { writer.WriteAttributeString("timeout", _timeout.ToString()); }
			return true;
		}

	}
}
