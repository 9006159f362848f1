/*
 * Restricts web applications to requests whose host name matches an entry in Domains, while
 * applications that are not web applications always pass. Validate and Granted both run the check
 * and report E_InvalidDomain with the request host on failure. Entries match by exact
 * case-insensitive comparison, by a wildcard pattern using * and ?, or by a raw regular expression
 * when prefixed with '#'. The list is stored as child Domain elements under the element named
 * DomainName, and MakeReadOnly freezes the list with the limit.
 */
using System;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using System.Web;

namespace ZaltaVex.Licensing.v3
{
	[Serializable()]
	internal class DomainNameLimit : Limit
	{
		private StringCollection _domains = new StringCollection();
		public DomainNameLimit() : base()
		{}

		#region Properties

		public StringCollection Domains
		{
			get
			{
				return _domains;
			}
		}

		public override string Description
		{
			get
			{
				return ResourceStrings.GetString("M_DomainLimitDescription");
			}
		}

		public override string Name
		{
			get
			{
				return "Domain Name"; // don't localize
			}
		}

		#endregion

		/// <summary>
		/// The XML element name, which differs from the display Name "Domain Name".
		/// </summary>
		public const string XmlName = "DomainName";
		protected internal override string GetLimitName()
		{
			return XmlName;
		}

		protected override bool WriteToXml(XmlWriter writer, LicenseSigner signing)
		{
			_domains.WriteToXml(writer, null, "Domain", "name");
			return true;
		}

		protected override bool ReadFromXml(XmlReader reader)
		{
			_domains.Clear();

			if (reader.IsEmptyElement) {
				reader.Read();
				return true;
			}

			reader.Read();
			// Same loop as other list limits: Domain children fill the list, a nested Limit goes
			// to ReadLimitEnd, unknown elements are skipped, and the first non-start node ends
			// reading.
			while (!reader.EOF) {
				if (reader.IsStartElement()) {
					switch (reader.Name) {
						case "Domain" : _domains.ReadFromXml(reader, null, "Domain", "name", false); break;
						case "Limit" :  if( ! ReadLimitEnd(reader)) return false;	break;
						default: 		reader.Skip();
							break;
					}
				}
				else {
					reader.Read();
					break;
				}
			}

			return true;
		}

		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if( ! MatchesCurrentHost(context)) {
				context.ReportWarning("E_InvalidDomain", this, HttpContext.Current.Request.Url.Host);
				return ValidationResult.Invalid;
			}

			return base.Validate(context);
		}

		/// <summary>
		/// Checked again at grant time so each grant is tied to the current request's host.
		/// </summary>
		public override ValidationResult Granted(SecureLicenseContext context)
		{
			if( ! MatchesCurrentHost(context)) {
				context.ReportWarning("E_InvalidDomain", this, HttpContext.Current.Request.Url.Host);
				return ValidationResult.Invalid;
			}

			return base.Granted(context);
		}

        public bool MatchesCurrentHost(SecureLicenseContext context)
        {
            if (!ConfigValueParser.IsWebApplication)
                return true;
            string domain = HttpContext.Current.Request.Url.Host;

            // In a web application an empty Domains list matches no host.
            foreach (string allowedHost in this.Domains)
                if (IsDomainMatch(domain, allowedHost))
                    return true;
            return false;
        }

        protected static bool IsDomainMatch(string str, string wild)
        {
            // An exact invariant-culture, case-insensitive match needs no pattern.
            int iWild = String.Compare(str, wild, true, System.Globalization.CultureInfo.InvariantCulture);
            if (iWild == 0) {
                return true;
            }

            string rWild = null;
            if (wild[0] == '#')
                rWild = wild.Substring(1);
            else
                rWild = '^' + wild.Replace("*", @"([-_\d\w]*?)").Replace("?", @"([-_\d\w]??)") + '$';
            return Regex.IsMatch(str, rWild, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The domain list is frozen along with the limit.
        /// </summary>
        internal override protected void MakeReadOnly()
		{
			base.MakeReadOnly();
			_domains.MakeReadOnly();
		}
	}
}
