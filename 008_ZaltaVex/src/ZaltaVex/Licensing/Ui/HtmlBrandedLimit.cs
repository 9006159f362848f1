/*
 * Stores an HTML fragment and a display location for a limit and, under ASP.NET, renders that
 * fragment into the current page. Granted looks up the page and calls ValidateInPage.
 * ValidateInPage rebuilds the request URL so its __activate query parameter names this limit,
 * fills the template placeholders through BuildTemplateValues and hands the result to
 * context.DisplayHtml. BuildTemplateValues returns its values in the same order as
 * TemplateVariables, so the two must change together. WriteToXml and ReadFromXml keep the location
 * as an integer attribute and the HTML as CDATA inside an Html child element.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Xml;

namespace ZaltaVex.Licensing.Ui
{
	/// <summary>
	/// Limit used for specifying HTML validation ASPX page
	/// </summary>
	[Serializable]
	internal class HtmlBrandedLimit : Limit
	{
		#region Constructor
		/// <summary>
		/// Initializes a new instance of the <see cref="HtmlBrandedLimit"/> class.
		/// </summary>
		public HtmlBrandedLimit()
		{
			// No initialization is necessary
		}
		#endregion

		private string _html;

		/// <summary>
		/// Gets or sets the branding HTML.
		/// </summary>
		/// <value>The HTML branding</value>
		public string HtmlContent
		{
			get { return this._html; }
			set
			{
				this.CheckLicenseInternalEdit();
				// Setting an equal value raises no notification; the change is reported under the
				// name "Html", not "HtmlContent".
				if (this._html != value)
				{
					this._html = value;
					this.OnLicenseChanged("Html");
				}
			}
		}

		public override string Description { get { return Localizer.GetString("M_HtmlBrandedLimitDescription"); } }
		public override string Name { get { return "HTML Branded"; } }

		private DisplayMode _htmlLocation = DisplayMode.Default;

		public DisplayMode Location
		{
			get { return this._htmlLocation; }
			set
			{
				CheckLicenseInternalEdit();
				if (_htmlLocation != value)
				{
					_htmlLocation = value;
					OnLicenseChanged("HtmlLocation");
				}
			}
		}

		/// <summary>
		/// Each name is matched by position to the value at the same index in the array from
		/// BuildTemplateValues, so adding or reordering an entry here needs the same change there.
		/// </summary>
		public static readonly string[] TemplateVariables = new string[] {"LimitId", "LicenseId", "SerialNumber", 
						"Url", "MachineCode", "SupportPhone", "SupportEmail", "SupportWebsite"
			, "WebPanelColor", "WebTextColor", "WebLinkTextColor", "WebSideColor", "WebSideTextColor", 
			"WebSideLinkTextColor", "WebSideSplitterFadeColor", "WebSupportTitleTextColor", "WebHeaderColor", "WebHeaderTextColor", "InstanceId"};

		//
		// Summary:
		//     Limit.GetLimitName implementation
		//
		// Returns:
		//     See base documentation
		protected internal override string GetLimitName()
		{
			return "HtmlBranded";
		}

		/// <summary>
		/// Displays the html branding
		/// </summary>
		/// <param name="context">The context.</param>
		/// <returns></returns>
		public override ValidationResult Granted(ActivationState context)
		{
			if (LimitValueHelper.IsAspNet)
			{
				Control vc = context.GetPage();
				// With no page, the limit falls through to base validation if
				// context.IgnoreMissingPage is set; otherwise it reports E_CouldNotGetPage.
				if (vc == null)
				{
					if (!context.IgnoreMissingPage)
						return context.ReportError("E_CouldNotGetPage", this, null, ErrorSeverity.Low);
				}
				else
				{
					if (!ValidateInPage(context))
						return ValidationResult.Invalid;
				}
			}
			return base.Validate(context);
		}

		/// <summary>
		/// Displays the HTML
		/// </summary>
		/// <param name="context">The current context.</param>
		protected bool ValidateInPage(ActivationState context)
		{
			int i, amp;
			Control parentControl = context.GetPage();
			string html = _html;
			HttpContext httpContext = context.GetHttpContext();
			string url = httpContext == null ? null : httpContext.Request.Url.ToString();
			// Strips the first existing __activate parameter, including a leading '&' or '?'; for
			// "p.aspx?a=1&__activate=X&b=2", i steps back onto the '&' and Remove drops
			// "&__activate=X", leaving "p.aspx?a=1&b=2", while "p.aspx?__activate=X" is cut back
			// to "p.aspx".
			i = url.IndexOf("__activate");
			if (i > -1)
			{
				amp = url.IndexOf('&', i);
				if (url[i - 1] == '&' || url[i - 1] == '?')
				{
					i--;
				}
				if (amp == -1)
				{
					url = url.Substring(0, i);
				}
				else
				{
					url = url.Remove(i, amp - i);
				}
			}
			// Appends __activate with '?' or '&' depending on whether a query string remains, so
			// the rendered HTML links back to this page with this limit's id.
			if (url.IndexOf('?') == -1)
			{
				url = url + "?__activate=" + LimitId;
			}
			else
			{
				url = url + "&__activate=" + LimitId;
			}
			// The URL is HTML-encoded because it is placed inside markup, and simulateValues is
			// false so the real support details are used.
			string[] replaceWith = this.BuildTemplateValues(context, HttpUtility.HtmlEncode(url), false);
			html = TemplateFormatter.Replace(html, HtmlBrandedLimit.TemplateVariables, replaceWith);
			return context.DisplayHtml(html, LimitId, parentControl, _htmlLocation, false);
		}

		/// <summary>
		/// Gets the replace with strings for template variables.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="url">The URL.</param>
		/// <returns></returns>
		public string[] BuildTemplateValues(ActivationState context, string url, bool simulateValues)
		{
			int i;
			// When simulateValues is true, fixed sample values stand in for the support website,
			// phone and email.
			string website = simulateValues? "http://www.company.com":context.SupportInfo.Website;
			if (website != null)
			{
				i = website.IndexOf("://");
				if (i < 0)
				{
					website = "http://" + website;
				}
				website = LimitValueHelper.ExpandUrl(website, context).ToString();
			}

			SuperFormTheme theme = License.LicenseFile.Theme;
			// Without a theme on the license file, colours come from a theme built on the default
			// base colour.
			if (theme == null)
				theme = new SuperFormTheme(SuperFormTheme.DefaultBaseColor);

			return new string[] {LimitId,
							License.LicenseId,
							License.SerialNumber,
							url,
							MachineProfile.Current.Hash,
							simulateValues? "(123) 456-7890":context.SupportInfo.Phone,
							simulateValues? "support@company.com":context.SupportInfo.Email,
							website,
							ImageEffects.ToHexString(theme.Colors["buttonface", "WebPanel", "WebBase", "Panel", "Back", "Base"]),
							ImageEffects.ToHexString(theme.Colors["button", "WebText", "Text"]),
							ImageEffects.ToHexString(theme.Colors["blue", "WebLinkText", "WebText", "LinkText", "Text"]),
							ImageEffects.ToHexString(theme.Colors["buttonface", "WebSide", "WebPanel", "WebBase", "Panel", "Back", "Base"]),
							ImageEffects.ToHexString(theme.Colors["buttonface", "WebSideText", "WebText", "Text"]),
							ImageEffects.ToHexString(theme.Colors["buttonface", "WebSideLinkText", "WebLinkText", "LinkText", "Text"]),
							ImageEffects.ToHexString(theme.Colors["white", "WebSideSplitterFade", "SideSplitterFade","BaseHighlight"]),
							ImageEffects.ToHexString(theme.Colors["button", "WebSupportTitleText", "SupportTitleText", "HeaderText", "Text"]),
							ImageEffects.ToHexString(theme.Colors["button", "WebHeaderColor", "WebPanel", "WebBase", "Panel", "Back", "Base"]),
							ImageEffects.ToHexString(theme.Colors["button", "WebHeaderTextColor", "WebText", "Text"]),
							TemplateFormatter.GetInstanceId(context)
			};
		}

		/// <summary>
		/// Writes the limit's properties
		/// </summary>
		/// <param name="writer">The writer XML is being written to</param>
		/// <param name="signing">The signing parameters for the XML</param>
		/// <returns><c>True</c> if successful</returns>
		protected override bool WriteToXml(XmlWriter writer, SaveMode signing)
		{
			// The location is written only when it differs from Default; ReadFromXml restores
			// Default when the attribute is absent, so the value survives a round trip.
			if (_htmlLocation != DisplayMode.Default)
				writer.WriteAttributeString("location", ((int)_htmlLocation).ToString());

			if (_html != null)
			{
				writer.WriteStartElement("Html");
				writer.WriteCData(_html);
				writer.WriteEndElement();
			}
			return true;
		}
		/// <summary>
		/// Reads the limit's properties
		/// </summary>
		/// <param name="reader">The XML reader to read the data from</param>
		/// <returns><c>True</c> if successful</returns>
		protected override bool ReadFromXml(XmlReader reader)
		{
			// Cleared first so that an element without an Html child leaves the content null
			// rather than keeping an earlier value.
			_html = null;

			string loc = reader.GetAttribute("location");
			if (loc != null)
			{
				_htmlLocation = (DisplayMode)LimitValueHelper.ParseInt(loc);
			}
			else
			{
				_htmlLocation = DisplayMode.Default;
			}

			// An empty element carries only attributes, so the reader moves past it and reading
			// ends here.
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return true;
			}

			reader.Read();
			// Reads child elements until the first end tag, which is consumed before leaving; a
			// Limit child goes to ReadLimitFromXml, and its failure makes the whole read return
			// false, while unknown elements are skipped.
			while (!reader.EOF)
			{
				if (!reader.IsStartElement())
				{
					reader.Read();
					break;
				}

				switch (reader.Name)
				{
					case "Html":
						// Steps into the Html element, reads its text (the CDATA written by
						// WriteToXml), then moves past the end tag.
						reader.Read();
						_html = reader.ReadString();
						reader.Read();
						break;
					case "Limit":
						if (!ReadLimitFromXml(reader))
							return false;
						break;
					default:
						reader.Skip();
						break;
				}
			}

			return true;
		}
	}
}
