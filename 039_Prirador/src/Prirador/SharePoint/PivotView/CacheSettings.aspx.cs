/*
 * Edits the cache schedule of one web part. When the page is opened with a webPartId query value,
 * Load fills the page-URL box and a web-part drop-down from that page and locks both. It then
 * shows the timer settings stored for that web part, falling back to site-wide ones. OK saves the
 * box, drop-down and timer values through CacheHelper, and both buttons return to the cache
 * manager page; the breadcrumb method renders links for the page markup.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.PivotView.Helpers;
using System.Collections.Generic;

namespace Prirador.SharePoint.PivotView
{
	public class CacheSettings : LicensePageBase
	{
		protected System.Web.UI.WebControls.Button btnOK;
		protected System.Web.UI.WebControls.Button btnCancel;

		#region internal labels

		protected System.Web.UI.WebControls.Label lblStep1;
		protected System.Web.UI.WebControls.Label lblStep1Descr;
		protected System.Web.UI.WebControls.Label lblStep2;
		protected System.Web.UI.WebControls.Label lblStep2Descr;
		protected System.Web.UI.WebControls.Label lblStep3;
		protected System.Web.UI.WebControls.Label lblStep3Descr;

		#endregion

		#region internal control locators

		protected System.Web.UI.WebControls.TextBox tbxWebPartPageUrl1;
		protected System.Web.UI.WebControls.DropDownList ddlWebPartsOnPage;
		protected TimeControl vTimeControl;

		#endregion

		const string MANAGER_PATH = "Prirador.SharePoint.PivotView/CacheSettingsManager.aspx";
		/// <summary>
		/// Query value that switches the page into web part mode; the manager page's title links
		/// supply it together with webPartUrl.
		/// </summary>
		string WebPartId { get { return Request["webPartId"]; } }
		string WebPartPageUrl { get { return Request["webPartUrl"]; } }
		bool IsWebPartMode { get { return !String.IsNullOrEmpty(WebPartId); } }

		void InitializeStringsFromResources()
		{
			this.lblStep1.Text = ResourceHelper.GetLocalizedString("CacheSettings_Step1");
			this.lblStep2.Text = ResourceHelper.GetLocalizedString("CacheSettings_Step2");
			this.lblStep3.Text = ResourceHelper.GetLocalizedString("CacheSettings_Step3");

			this.btnCancel.Text = ResourceHelper.GetLocalizedString("Button_Cancel");
			this.btnOK.Text = ResourceHelper.GetLocalizedString("Button_OK");
		}

		private void RegisterEvents()
		{
			btnOK.Click += new EventHandler(btnOK_Click);
			btnCancel.Click += new EventHandler(btnCancel_Click);
		}

		/// <summary>
		/// Button labels and Click handlers are set in Init, so they exist before postback events
		/// are raised.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			this.InitializeStringsFromResources();
			this.RegisterEvents();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// Only the first request fills the controls; on postback their values come back from
			// the form and view state, and calling FillControlsOnPage again would add the
			// drop-down items a second time.
			if (!Page.IsPostBack)
			{
				if (this.IsWebPartMode)
				{
					tbxWebPartPageUrl1.Enabled = false;

					tbxWebPartPageUrl1.Text = this.WebPartPageUrl;
					ddlWebPartsOnPage.Enabled = false;

					// The drop-down must be filled before the web part id can be selected in it.
					this.FillControlsOnPage(tbxWebPartPageUrl1.Text);

					WebHelper.SelectItem(ddlWebPartsOnPage, WebPartId, TextValueEnum.Value);

					var settings = CacheHelper.GetCacheSettings(SPContext.Current.Web, WebPartId, this.WebPartPageUrl);

					// Nothing is stored yet for this web part and page, so the site-level defaults
					// are shown instead.
					if (settings == null)
					{
						settings = CacheHelper.GetSettingsFromSPSite();
					}
					vTimeControl.TimerSettings = settings;
				}

			}
		}

		/// <summary>
		/// On Click: OK save 
		/// </summary>
		private void btnOK_Click(object sender, EventArgs e)
		{
			var webPartPageUrl = tbxWebPartPageUrl1.Text;
			var selectedControlId = ddlWebPartsOnPage.SelectedValue;
			var timerSettings = vTimeControl.GetValue();

			// Saves the timer settings under the web part id chosen in the drop-down and the page
			// URL from the text box, then leaves the page.
			CacheHelper.SaveSetings(SPContext.Current.Web, selectedControlId, webPartPageUrl, timerSettings, true);
			this.RedirMenagerSchedule();
		}

		/// <summary>
		/// On Click: Cancel
		/// </summary>
		private void btnCancel_Click(object sender, EventArgs e)
		{
			this.RedirMenagerSchedule();
		}

		void RedirMenagerSchedule()
		{
			// MANAGER_PATH is resolved relative to the layouts folder.
			SPUtility.Redirect(MANAGER_PATH, SPRedirectFlags.CheckUrl | SPRedirectFlags.RelativeToLayoutsPage, HttpContext.Current);
		}

		private void FillControlsOnPage(string webPartPageUrl)
		{
			// Lists the page's web parts in user personalization scope, and the manager is
			// disposed when the loop ends. Each item shows the display title and carries the web
			// part ID as its value, which OK later saves.
			using (SPLimitedWebPartManager dockmanager = SPContext.Current.Web.GetLimitedWebPartManager(webPartPageUrl, PersonalizationScope.User))
			{

				foreach (Microsoft.SharePoint.WebPartPages.WebPart wp in dockmanager.WebParts)
				{
					ddlWebPartsOnPage.Items.Add(new ListItem(wp.DisplayTitle, wp.ID));
				}
			}
		}

		public string GetFolderBreadcrumbsHtml()
		{
			try
			{
				var web = SPContext.Current.Web;
				List<string> result = new List<string>();

				// Produces the current web's link followed by a link to the cache manager page,
				// joined by new lines; any exception yields an empty string.
				AddWeb(result, web.Url, web.Title);
				result.Reverse();

				AddWeb(result, "PriradorPivotViewCacheManager.aspx",
				   "Prirador SharePoint PivotView Cache Manager"); 

				return string.Join(Environment.NewLine, result.ToArray());
			}
			catch { }
			return "";
		}

		static void AddWeb(List<string> myWeb, string url, string title)
		{
			// The URL and title are encoded before insertion, and each link is followed by a '>'
			// separator span.
			myWeb.Add(string.Format(@"<span><a class=""ms-sitemapdirectional"" href=""{0}"">{1}</a></span><span> &gt; </span>", HttpUtility.HtmlAttributeEncode(url), HttpUtility.HtmlEncode(title)));
		}
	}
}
