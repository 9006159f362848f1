/*
 * Restricts a license to web requests whose host name matches one of a list of domain patterns,
 * and stores that list in the license XML as Domain elements. Validate and Granted both call
 * IsValidDomain before deferring to the base class, and otherwise record E_InvalidDomain with the
 * current request host. The check reads HttpContext.Current, so it needs a live web request, and
 * it is skipped when Settings.DomainValidation is off.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;
	using System.Xml;
  using System.Globalization;
	using System.Drawing.Design;
	using System.Text.RegularExpressions;
	using System.Web;
	using System.Security.Cryptography;
	using System.Security.Permissions;
	using System.Windows.Forms;

#region DomainNameLimit
	
	[Serializable()]
	internal class DomainNameLimit : Limit
	{
		override public string Description
		{
			get
			{
				return Strings.L("M_DomainLimitDescription");
			}
		}
		override public string Name
		{
			get
			{
				return "Domain Name";
			}
		}

		public DomainNameLimit()
		{
		}
	
		private StringCollection _domains = new StringCollection();
	
		protected internal override string GetLimitName()
		{
			return "DomainName";
		}

		protected override bool WriteToXml(XmlWriter writer, Signature signing)
		{
			_domains.Write(writer, null, "Domain", "name");
			return true;
		}
		/// <summary>
		/// The list is cleared first, so re-reading replaces entries rather than appending them.
		/// Child elements are read until the first non-start node, which is consumed and ends the
		/// loop; unknown elements are skipped and nested Limit elements go to ReadChildLimit.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			_domains.Clear();
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}
			reader.Read();
			while (!reader.EOF)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Domain":
							_domains.Read(reader, null, "Domain", "name", false);
							break;
						case "Limit":
							if (!ReadChildLimit(reader))
								return false;
							break;
						default:
							reader.Skip();
							break;
					}
				}
				else
				{
					reader.Read();
					break;
				}
			}
			return true;
		}

#region Validation

		public override ValidationResult Validate(ValidationContext context)
		{
			if (IsValidDomain(context))
				return base.Validate(context);
			context.AddError("E_InvalidDomain", this, HttpContext.Current.Request.Url.Host);
			return ValidationResult.Invalid;
		}
		public override ValidationResult Granted(ValidationContext context)
		{
			if (IsValidDomain(context))
				return base.Granted(context);
			context.AddError("E_InvalidDomain", this, HttpContext.Current.Request.Url.Host);
			return ValidationResult.Invalid;
		}
		public bool IsValidDomain(ValidationContext c)
		{
			if (!(Settings.DomainValidation))
				return true;
			string fullHost = HttpContext.Current.Request.Url.Host;
			// An empty list matches nothing, so while validation is on, no host passes.
			foreach (string domain in Domains)
				if (MatchDomain(fullHost, domain))
					return true;
			return false;
		}
		protected static bool MatchDomain(string fullHost, string domain)
		{
			// An exact, case-insensitive match returns early, before any pattern is built.
			if (String.Compare(fullHost, domain, true, CultureInfo.InvariantCulture) == 0)
				return true;
			string pattern = null;
			// A leading '#' marks the rest as a raw regular expression. Otherwise the entry is
			// anchored at both ends, '*' becomes any run of letters, digits, '-' or '_', and '?'
			// becomes at most one such character. So 'a*c' matches 'abbc' but not 'ab.c'.
			if (domain[0] =='#')
				pattern = domain.Substring(1);
			else
				pattern = '^' + domain.Replace("*", "([-_\\d\\w]*?)").Replace("?","([-_\\d\\w]??)") + '$';
			return Regex.IsMatch(fullHost, pattern, RegexOptions.IgnoreCase);
		}
#endregion

		internal protected override void MakeReadOnly()
		{
			base.MakeReadOnly ();
			// The domain list is frozen as well, so it cannot be edited once the limit is
			// read-only.
			_domains.MakeReadOnly ();
		}
		public StringCollection Domains { get { return _domains; } }
	}
#endregion

}
