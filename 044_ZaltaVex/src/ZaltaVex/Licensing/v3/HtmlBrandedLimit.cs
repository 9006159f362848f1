/*
 * Injects an HTML fragment into the current ASP.NET response. Granted finds the page control, and
 * AttachAspNetForm rewrites the request URL to carry this limit's __activate parameter. It fills
 * the fragment's placeholders with values from MakeTemplateVariables and passes the result to
 * context.RenderHtml at the configured HtmlLocation. The fragment is stored as a CDATA Html child
 * element and the location as a numeric attribute.
 */
namespace ZaltaVex.Licensing.v3
{
	using System;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Text;
	using System.Web;
	using System.Web.UI;
	using System.Windows.Forms;
	using System.Web.UI.WebControls;
	using System.Xml;




	[Serializable]
	internal class HtmlBrandedLimit : Limit
	{


		string _html;
		/// <summary>
		/// Inline is the default; WriteToXml omits the location attribute for it and ReadFromXml
		/// restores it when the attribute is absent.
		/// </summary>
		HtmlLocation _htmlLocation = HtmlLocation.Inline;



		public HtmlBrandedLimit()
		{
		}



		public string Html
		{
			get {return _html;}
			set 
			{
				AssertNotReadOnly();

				if (_html != value)
				{
					_html = value;

					OnChanged("Html");
				}
			}
		}


		public override string Description
		{
			get {return SR.GetString("M_HtmlBrandedLimitDescription");}
		}


		public override string Name
		{
			get {return "HTML Branded";}
		}


		public HtmlLocation HtmlLocation
		{
			get {return _htmlLocation;}
			set
			{
				AssertNotReadOnly();

				if (_htmlLocation != value)
				{
					_htmlLocation = value;

					OnChanged("HtmlLocation");
				}
			}
		}





		internal protected override string GetLimitName()
		{
			return "HtmlBranded";
		}



		public override ValidationResult Granted(SecureLicenseContext context)
		{
			// Outside a web request nothing is rendered. In a web request with no control, only a
			// web-service request passes; otherwise E_CouldNotGetPage is reported.
			if (Toolbox.IsWebRequest)
			{
				System.Web.UI.Control c = context.FindWebControl();
				if (c == null) 
				{
					if (context.IsWebServiceRequest == false)
						return context.ReportError("E_CouldNotGetPage", this, null, ErrorSeverity.Low);
				}
				else
				{
					if (AttachAspNetForm(context) == false)
						return ValidationResult.Invalid;
				}
			}

			return base.Validate (context);
		}




		protected bool AttachAspNetForm(SecureLicenseContext context)
		{
			int fragmentPos, querystringPos;
			
			System.Web.UI.Control control = context.FindWebControl();

			string html = _html;

			HttpContext httpContext = context.GetHttpContext();
			string url = (httpContext == null ? null : httpContext.Request.Url.ToString());

			// Clean fragment and __activation
			fragmentPos = url.IndexOf("__activate");
			// Removes any existing __activate parameter. 'p?a=1&__activate=X&b=2' becomes
			// 'p?a=1&b=2', 'p?__activate=X&b=2' becomes 'p?b=2', and 'p?__activate=X' also drops
			// the '?' to give 'p'.
			if (fragmentPos > -1)
			{
				querystringPos = url.IndexOf('&', fragmentPos);
				if (url[fragmentPos-1] == '&' || (url[fragmentPos-1] == '?' && querystringPos == -1))
					fragmentPos--;
				else if (querystringPos != -1)
					querystringPos++;

				if (querystringPos == -1)
					url = url.Substring(0, fragmentPos);
				else
					url = url.Remove(fragmentPos, querystringPos - fragmentPos);
			}

			// Appends this LimitId with '?' or '&', depending on whether a query string remains.
			if (url.IndexOf('?') == -1)
				url += "?__activate=" + LimitId;
			else
				url += "&__activate=" + LimitId;

			// The values line up by position with TemplateVariables, which
			// TemplateFormatter.Format pairs by index.
			string[] values = MakeTemplateVariables(context, url, false);
	
			html = TemplateFormatter.Format(html, TemplateVariables, values);

			return context.RenderHtml(html, LimitId, control, _htmlLocation, false);
		}


		public static readonly string[] TemplateVariables =
			new string[] {"LimitId", "LicenseId", "SerialNumber", "Url", "MachineCode", "SupportPhone", "SupportEmail", "SupportWebsite", "WebPanelColor", "WebTextColor", "WebLinkTextColor", 
							"WebSideColor", "WebSideTextColor", "WebSideLinkTextColor", "WebSideSplitterFadeColor",  "WebSupportTitleTextColor", "WebHeaderColor", 
							"WebHeaderTextColor", "InstanceId"};


		public string[] MakeTemplateVariables(SecureLicenseContext context, string url, bool sample)
		{
			string supWeb = (sample ? "http://www.company.com" : context.SupportInfo.Website);
			if (supWeb != null)
			{
				int supIndex = supWeb.IndexOf("://");
				if (supIndex == -1)
					supWeb = "http://" + supWeb;
				supWeb = Toolbox.ResolveUrl(supWeb, context).ToString();
			}

				SuperFormTheme theme = License.LicenseFile.SuperFormTheme;
				if (theme == null)
					theme = new SuperFormTheme(SuperFormTheme.DefaultBaseColor);

				string[] values = new string[] {LimitId, License.LicenseId, License.SerialNumber, url, MachineProfile.Profile.GetComparableHash(false), 
									(sample ? "(123) 456-7890" : context.SupportInfo.Phone), (sample ? "support@company.com" : context.SupportInfo.Email), supWeb, 
									ImageEffects.ColorToHtml(theme.Colors["buttonface", "WebPanel", "WebBase", "Panel", "Back", "Base"]), 
									ImageEffects.ColorToHtml(theme.Colors["button", "WebText", "Text"]),
									ImageEffects.ColorToHtml(theme.Colors["blue", "WebLinkText", "WebText", "LinkText", "Text"]), 
									ImageEffects.ColorToHtml(theme.Colors["buttonface", "WebSide", "WebPanel", "WebBase", "Panel", "Back", "Base"]), 
									ImageEffects.ColorToHtml(theme.Colors["buttonface", "WebSideText", "WebText", "Text"]),
									ImageEffects.ColorToHtml(theme.Colors["buttonface", "WebSideLinkText", "WebLinkText", "LinkText", "Text"]), 
									ImageEffects.ColorToHtml(theme.Colors["white", "WebSideSplitterFade", "SideSplitterFade", "BaseHighlight"]),  
									ImageEffects.ColorToHtml(theme.Colors["button", "WebSupportTitleText", "SupportTitleText", "HeaderText", "Text"]),
									ImageEffects.ColorToHtml(theme.Colors["button", "WebHeaderColor", "WebPanel", "WebBase", "Panel", "Back", "Base"]),  
									ImageEffects.ColorToHtml(theme.Colors["button", "WebHeaderTextColor", "WebText", "Text"]),
									TemplateFormatter.CreateInstanceId(context)};
			return values;
		}



		protected override bool WriteToXml(XmlWriter writer, LicenseSaveType signing)
		{
			if (_htmlLocation != HtmlLocation.Inline)
				writer.WriteAttributeString("location", ((int) _htmlLocation).ToString());

			if (_html != null)
			{
				writer.WriteStartElement("Html");
				// CDATA keeps the fragment's markup as text instead of parsing it as XML.
				writer.WriteCData(_html);
				writer.WriteEndElement();
			}		

			return true;
		}



		/// <summary>
		/// Reads the location, then walks the children. Html fills _html, and a Limit child is read
		/// as a child limit, failing the whole read if that fails. Other children are skipped, and
		/// the first node that is not a start element is consumed and ends the loop. An empty
		/// element leaves _html null.
		/// </summary>
		protected override bool ReadFromXml(XmlReader reader)
		{
			_html = null;

			string value = reader.GetAttribute("location");
			if (value != null)
				_htmlLocation = (HtmlLocation) Toolbox.FastParseInt32(value);
			else
				_htmlLocation = HtmlLocation.Inline;

			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			reader.Read();


			while (reader.EOF == false)
			{
				if (reader.IsStartElement())
				{
					switch (reader.Name)
					{
						case "Html":
							// Steps into the element, reads its text, then steps past the end tag.
							reader.Read();
							_html = reader.ReadString();
							reader.Read();
							break;


						case "Limit":
							if (ReadChildLimit(reader) == false)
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

	}


}
