/*
 * Restricts a web license to request host names that match one of the configured domain patterns;
 * outside an HTTP request it always passes. A pattern matches when it equals the host
 * case-insensitively, or as a raw regular expression when it starts with '#', or otherwise as a
 * glob. In a glob, '*' and '?' match letters, digits, '-' and '_'. Validate and Granted apply the
 * same check, and domains round-trip through XML as Domain child elements.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Web;

namespace ZaltaVex.Licensing.v3
{
    [Serializable]
    internal class DomainNameLimit : Limit
    {
        ZaltaVex.Licensing.v3.StringCollection _Domains = new StringCollection();

        public StringCollection Domains 
        { 
            get { return _Domains; }
        }

        public override string Description
        {
            get { return LicenseMessages.Get("M_DomainLimitDescription"); }
        }

        public override string Name
        {
            get { return "Domain Name"; }
        }

        /// <summary>
        /// Serialized under the element name "DomainName".
        /// </summary>
        protected internal override string GetElementName()
        {
            return "DomainName";
        }
        
        protected override bool WriteXmlAttributes(XmlWriter writer, LicenseSerializationContext limitGroup)
        {
            _Domains.WriteTo(writer, null, "Domain", "name");
            return true;
        }

        protected override bool ReadXmlAttributes(XmlReader reader)
        {
            StringCollection domains = _Domains;
            // Cleared first, so a read replaces the domain list; an empty element leaves it empty.
            domains.Clear();
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return true;
            }

            reader.Read();
            while (!reader.EOF)
            {
                if (!reader.IsStartElement())
                {
                    reader.Read();
                    break;
                }

                switch (reader.Name)
                {
                    case "Domain":
                        domains.ReadFrom(reader, null, "Domain", "name", false);
                        break;

                    case "Limit":
                        if (!ReadLimitFrom(reader))
                            return false;
                        break;

                    default:
                        reader.Skip();
                        break;
                }
            }
            return true;
        }

        public override ValidationResult Validate(LicenseValidationContext context)
        {
            if (MatchesCurrentHost(context))
                return base.Validate(context);

            // Reached only inside an HTTP request, because MatchesCurrentHost returns true without
            // one, so HttpContext.Current is available here.
            context.AddError("E_InvalidDomain", this, HttpContext.Current.Request.Url.Host);
            return ValidationResult.Invalid;
        }

        public override ValidationResult Granted(LicenseValidationContext context)
        {
            if (MatchesCurrentHost(context))
                return base.Granted(context);

            context.AddError("E_InvalidDomain", this, HttpContext.Current.Request.Url.Host);
            return ValidationResult.Invalid;
        }

        public bool MatchesCurrentHost(LicenseValidationContext context)
        {
            if (!NumberParser.HasHttpContext)
                return true;

            string host = HttpContext.Current.Request.Url.Host;
            // An empty domain list rejects every host in a web request.
            foreach (string domain in Domains)
            {
                if (MatchesPattern(host, domain))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The anchors force a glob to match the whole host name, not just part of it.
        /// </summary>
        const string GlobPatternBefore = "^";
        const string GlobPatternAfter = "$";

        protected static bool MatchesPattern(string hostName, string domainPattern)
        {
            // An exact case-insensitive match succeeds without building a regex.
            if (String.Compare(hostName, domainPattern, true, CultureInfo.InvariantCulture) == 0)
                return true;

            string regexPattern;
            // An empty pattern that did not equal the host makes this indexing throw
            // IndexOutOfRangeException.
            if (domainPattern[0] == '#')
                regexPattern = domainPattern.Substring(1);
            else
                regexPattern = GlobPatternBefore + domainPattern.Replace("*", @"([-_\d\w]*?)").Replace("?", @"([-_\d\w]??)") + GlobPatternAfter;

            // Case is ignored for both the '#' and the glob forms.
            return Regex.IsMatch(hostName, regexPattern, RegexOptions.IgnoreCase);
        }

        protected internal override void ResetState()
        {
            base.ResetState();
            // Also resets the domain collection's own state along with the base state.
            _Domains.ResetState();
        }
    }
}
