/*
 * Server side of the Gantt web part. The control tree is built during OnInit. At prerender, the
 * whole UI is gated on the license check before client resources and page settings are wired up.
 * If the license check fails, pnControl is hidden and no scripts or styles are registered, but
 * CheckLicense has already added its notice. When the check passes, the selected gantt name
 * reaches the client through a hidden field, and the configuration links point at layout pages
 * under the current site. Those links are shown only when the page form is in edit mode.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.Gantt.VisualWebPart1
{
	[ToolboxItemAttribute(false)]
	public partial class PriradorGantt : WebPart
	{
		/// <summary>
		/// Personalized per user and editable in the tool pane; the value is copied unchanged into
		/// ihSelectedGantt for the client script.
		/// </summary>
		[DefaultValue("")]
		[Personalizable(PersonalizationScope.User)]
		[Category("Prirador Gantt Settings")]
		[WebDisplayName("Selected gantt")]
		[WebBrowsable(true)]
		[WebDescription("Type here name of already configured gantt")]
		public string SelectedGantt { get; set; }

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// Creates pnControl, ihSelectedGantt, pnConfigLinks and the hyperlinks that
			// OnPreRender and ShowGantt use later, so it must run before prerender.
			InitializeControl();
		}

		protected void Page_Load(object sender, EventArgs e)
		{
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			VLicense latestNewsLicense = new VLicense();
			// Passing true lets CheckLicense write the expired or trial notice into this web
			// part's own control tree.
			if (!latestNewsLicense.CheckLicense(this, true))
			{
				// Only the Gantt panel is hidden; the license notice added by CheckLicense stays
				// visible.
				pnControl.Visible = false;
				return;
			}
			else
				pnControl.Visible = true;
			ShowGantt();
		}

		/// <summary>What OnPreRender does once the license check has passed.</summary>
		private void ShowGantt()
		{
			RegisterClientScripts();
			// An unset SelectedGantt reaches the client as an empty value.
			ihSelectedGantt.Value = SelectedGantt;
			// Relies on SPContext.Current, so this path only works inside a SharePoint request
			// with a current web.
			hlConfigureDataSources.NavigateUrl = SPContext.Current.Web.Url + "/_layouts/15/Prirador.SharePoint.Gantt/GanttDataSources.aspx";
			hlConfigureGantts.NavigateUrl = SPContext.Current.Web.Url + "/_layouts/15/Prirador.SharePoint.Gantt/Gantts.aspx";
			if (SPContext.Current.FormContext.FormMode == SPControlMode.Edit)
				pnConfigLinks.Visible = true;
			else
				pnConfigLinks.Visible = false;
		}

		private void RegisterClientScripts()
		{
			// Each include is keyed by name and each stylesheet by header control ID, so several
			// instances of this web part on one page register every resource only once.
			if (!Page.ClientScript.IsClientScriptIncludeRegistered("jq"))
			{
				Page.ClientScript.RegisterClientScriptInclude("jq", "/_layouts/15/Prirador.SharePoint.Gantt/Scripts/jquery-1.8.2.min.js");
			}
			if (!Page.ClientScript.IsClientScriptIncludeRegistered("kendo"))
			{
				Page.ClientScript.RegisterClientScriptInclude("kendo", "/_layouts/15/Prirador.SharePoint.Gantt/Scripts/kendo.all.min.js");
			}

			if (!Page.ClientScript.IsClientScriptIncludeRegistered("angular"))
			{
				Page.ClientScript.RegisterClientScriptInclude("angular", "/_layouts/15/Prirador.SharePoint.Gantt/Scripts/angular.min.js");
			}

			if (!Page.ClientScript.IsClientScriptIncludeRegistered("priradorGantt"))
			{
				Page.ClientScript.RegisterClientScriptInclude("priradorGantt", "/_layouts/15/Prirador.SharePoint.Gantt/Scripts/PriradorGantt.js");
			}

			// Stylesheets are added as link controls to Page.Header, which needs a server-side
			// head element on the page.
			if (Page.Header.FindControl("kendocommon") == null)
			{
				System.Web.UI.HtmlControls.HtmlLink kendocommonCss = new System.Web.UI.HtmlControls.HtmlLink();
				kendocommonCss.ID = "kendocommon";
				kendocommonCss.Href = "/_layouts/15/Prirador.SharePoint.Gantt/Styles/kendo.common.min.css";
				kendocommonCss.Attributes["rel"] = "stylesheet";
				kendocommonCss.Attributes["type"] = "text/css";
				this.Page.Header.Controls.Add(kendocommonCss);
			}

			if (Page.Header.FindControl("kendodatavizd") == null)
			{
				System.Web.UI.HtmlControls.HtmlLink kendodatavizddCss = new System.Web.UI.HtmlControls.HtmlLink();
				kendodatavizddCss.ID = "kendodatavizd";
				kendodatavizddCss.Href = "/_layouts/15/Prirador.SharePoint.Gantt/Styles/kendo.dataviz.default.min.css";
				kendodatavizddCss.Attributes["rel"] = "stylesheet";
				kendodatavizddCss.Attributes["type"] = "text/css";
				this.Page.Header.Controls.Add(kendodatavizddCss);
			}

			if (Page.Header.FindControl("kendodataviz") == null)
			{
				System.Web.UI.HtmlControls.HtmlLink kendodatavizCss = new System.Web.UI.HtmlControls.HtmlLink();
				kendodatavizCss.ID = "kendodataviz";
				kendodatavizCss.Href = "/_layouts/15/Prirador.SharePoint.Gantt/Styles/kendo.dataviz.min.css";
				kendodatavizCss.Attributes["rel"] = "stylesheet";
				kendodatavizCss.Attributes["type"] = "text/css";
				this.Page.Header.Controls.Add(kendodatavizCss);
			}

			if (Page.Header.FindControl("kendod") == null)
			{
				System.Web.UI.HtmlControls.HtmlLink kendodCss = new System.Web.UI.HtmlControls.HtmlLink();
				kendodCss.ID = "kendod";
				kendodCss.Href = "/_layouts/15/Prirador.SharePoint.Gantt/Styles/kendo.default.min.css";
				kendodCss.Attributes["rel"] = "stylesheet";
				kendodCss.Attributes["type"] = "text/css";
				this.Page.Header.Controls.Add(kendodCss);
			}

			if (Page.Header.FindControl("kendor") == null)
			{
				System.Web.UI.HtmlControls.HtmlLink kendrddCss = new System.Web.UI.HtmlControls.HtmlLink();
				kendrddCss.ID = "kendor";
				kendrddCss.Href = "/_layouts/15/Prirador.SharePoint.Gantt/Styles/kendo.rtl.min.css";
				kendrddCss.Attributes["rel"] = "stylesheet";
				kendrddCss.Attributes["type"] = "text/css";
				this.Page.Header.Controls.Add(kendrddCss);
			}

			// On a first registration this stylesheet is appended after the Kendo sheets, so its
			// rules come later in the head.
			if (Page.Header.FindControl("vg") == null)
			{
				System.Web.UI.HtmlControls.HtmlLink vgCss = new System.Web.UI.HtmlControls.HtmlLink();
				vgCss.ID = "vg";
				vgCss.Href = "/_layouts/15/Prirador.SharePoint.Gantt/Styles/PriradorGantt.css";
				vgCss.Attributes["rel"] = "stylesheet";
				vgCss.Attributes["type"] = "text/css";
				this.Page.Header.Controls.Add(vgCss);
			}
		}

	}
}
