/*
 * Restricts a license to web requests whose host name matches one of the configured domain
 * patterns; outside a web request every check passes. Validate and Granted share the same match
 * test and report the current host on failure. The pattern list is stored as Domain child elements
 * and frozen by MakeReadOnly.
 */
using LicenseChangedHandler = ZaltaVex.Licensing.v3.ChangeEventHandler;
using CollectionChangedHandler = ZaltaVex.Licensing.v3.CollectionEventHandler;
using CollectionChangeArgs = ZaltaVex.Licensing.v3.CollectionEventArgs;
using SerializationMode = ZaltaVex.Licensing.v3.LicenseSaveType;
using UpdateLevel = ZaltaVex.Licensing.v3.PeekResult;
using System;
using System.Text.RegularExpressions;
using System.Xml;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
	public class DomainNameLimit : Limit
	{
		#region Constructors
		
		public DomainNameLimit()
		{
		}
		
		#endregion

		#region Fields
		
		private StringCollection _domains = new StringCollection();
		
		#endregion

		#region Properties
		
		public StringCollection Domains
		{
			get { return _domains; }
		}
		
		public override string Description
		{
			get { return SR.GetString("M_DomainLimitDescription"); }
		}
		
		public override string Name
		{
			get { return "Domain Name"; }
		}
		
		#endregion

		#region Methods
		
		/// <summary>
		/// The internal limit name has no space, unlike the display Name.
		/// </summary>
		protected internal override string GetLimitName()
		{
			return "DomainName";
		}
		
		protected override bool WriteToXml(XmlWriter writer, SerializationMode signing)
		{
			_domains.WriteToXml(writer, null, "Domain", "name");
			return true;
		}
		
		protected override bool ReadFromXml(XmlReader reader)
		{
			StringCollection domains = _domains;
			domains.Clear();
			// An empty element has no Domain children, so the reader just moves past it.
			if (!reader.IsEmptyElement)
			{
				reader.Read();
				
				while (!reader.EOF)
				{
					if (reader.IsStartElement())
					{
						switch (reader.Name)
						{
							case "Domain":
								domains.ReadFromXml(reader, null, "Domain", "name", false);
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
			}
			else
				reader.Read();
			return true;
		}
		
		public override ValidationResult Validate(SecureLicenseContext context)
		{
			if (MatchesCurrentHost(context))
				return base.Validate(context);

			context.ReportError("E_InvalidDomain", this,global::System.Web.HttpContext.Current.Request.Url.Host);
			return ValidationResult.Invalid;
		}
		
		public override ValidationResult Granted(SecureLicenseContext context)
		{
			if (MatchesCurrentHost(context))
				return base.Granted(context);

			context.ReportError("E_InvalidDomain", this,global::System.Web.HttpContext.Current.Request.Url.Host);
			return ValidationResult.Invalid;
		}
		
		public bool MatchesCurrentHost(SecureLicenseContext context)
		{
			if (!Toolbox.IsWebRequest)
				return true;
			
			string currentDomain = global::System.Web.HttpContext.Current.Request.Url.Host;
			// On a web request an empty Domains list matches nothing, so the limit fails.
			foreach (string domain in Domains)
				if (MatchesDomainPattern(currentDomain, domain))
					return true;
			return false;
		}
		
		protected static bool MatchesDomainPattern(string currentDomain, string baseDomain)
		{
			// An exact case-insensitive match in the invariant culture is accepted before any
			// pattern is built.
			if (String.Compare(currentDomain, baseDomain, true, global::System.Globalization.CultureInfo.InvariantCulture) == 0)
				return true;
			
			string regSpec;
			if (baseDomain[0] == '#')
				regSpec = baseDomain.Substring(1);
			else
				regSpec = "^" + baseDomain.Replace("*", @"([-_\d\w]*?)").Replace("?", @"([-_\d\w]??)") + "$";
			
			return Regex.IsMatch(currentDomain, regSpec, RegexOptions.IgnoreCase);
		}
		
		protected internal override void MakeReadOnly()
		{
			base.MakeReadOnly();
			_domains.MakeReadOnly();
		}
		
		#endregion
	}
}
