/*
 * Caps how many ASP.NET sessions may use a license at once and requires the session timeout to
 * cover a minimum duration. Active session IDs and their last-seen times are kept in a Hashtable
 * stored in License.RuntimeState under this limit's UniqueId, so every check of the same limit
 * shares one table. CheckSessionAllowed is run with error reporting by Validate and Granted, and
 * without it by Peek, which then answers Online.
 */
using System;
using System.Xml;
using System.Web;
using System.Collections;
using System.Web.Services;
using System.Web.UI;
using System.Web.SessionState;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Allows control over how many simultaneous sessions are allowed in Web or CGI factor.
	/// </summary>
	[Serializable]
	internal class SessionsLimit : Limit
	{
		/// <summary>
		/// These defaults, 1 and 60, are also what ReadFromXml restores when an attribute is
		/// missing and what WriteToXml leaves out, so the XML round trip keeps them.
		/// </summary>
		int _allowed = 1;
		int _timeout = 60;
		
		public SessionsLimit()
		{
		}
		
		public int Allowed
		{
			get { return _allowed; }
			set
			{
				AssertNotReadonly();
				ArgumentChecker.AssertMinimum(value, 0, "Allowed");
				if (_allowed != value)
				{
					_allowed = value;
					OnChanged("Allowed");
				}
			}
		}

		public int Timeout
		{
			get { return _timeout; }
			set
			{
				AssertNotReadonly();
				ArgumentChecker.AssertMinimum(value, 0, "Timeout");
				if (_timeout != value)
				{
					_timeout = value;
					OnChanged("Timeout");
				}
			}
		}

		public override string Description
		{
			get { return ResourceStrings.GetString("M_SessionsLimitDescription"); }
		}

		public override string Name
		{
			get { return "Sessions"; }
		}

		public override ValidationResult Validate (LicenseContext context)
		{
			if (!CheckSessionAllowed(context, true))
				return ValidationResult.Invalid;
			return base.Validate (context);
		}

		protected bool CheckSessionAllowed(LicenseContext c, bool reportErrors)
		{
			HttpContext hc = c.GetHttpContext();
			HttpSessionState session = null;
			if (hc != null)
				session = hc.Session;
			// Without an HTTP context or a session, only protected web controls and web services
			// are refused; any other protected instance passes.
			if (hc == null || session == null)
			{
				if (c.ProtectedInstance is Control || c.ProtectedInstance is WebService)
				{
					if (reportErrors)
						c.SetMessage("E_MissionContextOrSession", this);
					return false;
				}
				return true; // non-web stuff gets this automatically
			}
			// check session timeout against limit
			if (session.Timeout * 60 < Timeout)
			{
				if (reportErrors)
					c.SetMessage("E_SessionTimeoutTooShort", this, LicenseXmlHelper.FormatDuration(this.Timeout, 3600, true));
				return false;
			}
			Hashtable list = License.RuntimeState[this.UniqueId] as Hashtable;
			if (list == null)
			{
				list = new Hashtable();
				License.RuntimeState[this.UniqueId] = list;
			}
			if (list[session.SessionID] == null)
			{
				// When the table is full, at most one entry idle for longer than _timeout seconds
				// is dropped; the break also stops enumeration right after the table is modified.
				// Example: with Allowed 2, a session last seen 90 seconds ago under a Timeout of
				// 60 is evicted and the new one admitted. With Allowed 0, every new session is
				// refused.
				if (list.Count >= this._allowed)
					foreach (string id in list.Keys)
					{
						if (((DateTime)list[id]).AddSeconds(this._timeout) < c.CurrentDate)
						{
							list.Remove(id);
							break;
						}
					}
				if (list.Count >= this._allowed)
				{
					if (reportErrors)
						c.SetMessage("E_TooManySessions", this);
					return false;
				}
				list[session.SessionID] = c.CurrentDate;
			}
			else
			{
				// A session already in the table only refreshes its last-seen time, which is also
				// stored in the session under Ping.
				session["Ping"] = c.CurrentDate;
				list[session.SessionID] = c.CurrentDate;
			}
			return true;
		}
		
		public override ValidationResult Granted(LicenseContext context)
		{
			if (!CheckSessionAllowed(context, true))
				return ValidationResult.Invalid;
			return base.Granted (context);
		}
		
		public override ConnectionMode Peek(LicenseContext context)
		{
			if (!CheckSessionAllowed(context, false))
				return ConnectionMode.Online;
			return base.Peek (context);
		}

		protected override bool ReadFromXml(XmlReader reader)
		{
			string val = reader.GetAttribute("allowed");
			if (val != null)
				this._allowed = LicenseXmlHelper.ParseInt(val);
			else
				this._allowed = 1;
			val = reader.GetAttribute("timeout");
			if (val != null)
				this._timeout = LicenseXmlHelper.ParseInt(val);
			else
				this._timeout = 60;
			return ReadLimit(reader);
		}

		protected override bool WriteToXml(XmlWriter writer, SourceMode signing)
		{
			if (_allowed != 1)
				writer.WriteAttributeString("allowed", _allowed.ToString());
			if (_timeout != 60)
				writer.WriteAttributeString("timeout", _timeout.ToString());
			return true;
		}

	}
}
