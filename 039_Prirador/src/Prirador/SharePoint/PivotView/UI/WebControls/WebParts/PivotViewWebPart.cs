/*
 * Hosts a Silverlight pivot viewer in a SharePoint web part. Outside edit mode it adds a 100% host
 * div and an inline script that calls createSL with the host's client ID, width, height, a XAP URL
 * carrying the assembly file version and a comma-separated key=value parameter string built from
 * the part's settings. OnLoad calls EnsureChildControls to build this tree. OnPreRender adds
 * Silverlight.js and SpSilverlight.js. Any exception caught while building shows its message
 * instead, and a flag stops further building for the request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.PivotView.Helpers;
using Prirador.SharePoint.PivotView.ToolParts.ToolPartProperties;

namespace Prirador.SharePoint.PivotView.UI.WebControls.WebParts
{
	[System.Runtime.InteropServices.Guid("170450b8-b7fb-4222-8778-c5bf91b82f7e")]
	public class PivotViewWebPart : PivotBasePart
	{
		/// <summary>
		/// Set by RenderErrorControl for any caught exception; when true, CreateChildControls and
		/// OnLoad return at once.
		/// </summary>
		private bool _silverlightVersionNotSupported;

		/// <summary>
		/// Used both to create the host div and to find it again, so the two steps must agree.
		/// </summary>
		private const string SilverlightHostId = "silverlightHost";

		private const string SilverlightXapUrl =
			@"/_layouts/15/Prirador.SharePoint.PivotView/Prirador.SharePoint.PivotView.xap";

		public PivotViewWebPart()
		{
			ExportMode = WebPartExportMode.All;
		}

		/// <summary>
		/// Edit mode shows a placeholder and stores a new random token from 0 to 1,999,999 in
		/// WebPartReload; otherwise it builds the Silverlight markup.
		/// </summary>
		protected override void CreateChildControls()
		{
			if (_silverlightVersionNotSupported)
			{
				return;
			}

			try
			{
				if (WebPartManager.DisplayMode.Name == "Edit" ||
				    (SPContext.Current.FormContext.FormMode == SPControlMode.Edit))
				{
					WebPartReload = new Random().Next(0, 2000000).ToString();
					Controls.Add(new LiteralControl("Prirador PivotView WebPart in edit mode"));
				}
				else
				{
					BuildControls();
				}

				base.CreateChildControls();
			}
			catch (Exception ex)
			{
				RenderErrorControl(ex);
			}
		}

		/// <summary>
		/// The host div must be added before RenderSilverlightControl, which looks it up by ID and
		/// adds nothing if the host is not found.
		/// </summary>
		internal void BuildControls()
		{
			Controls.Clear();
			CreateHostHtmlElement();
			RenderSilverlightControl();
		}

		protected override void OnLoad(EventArgs e)
		{
			if (_silverlightVersionNotSupported)
			{
				return;
			}

			try
			{
				base.OnLoad(e);
				EnsureChildControls();
			}
			catch (Exception ex)
			{
				RenderErrorControl(ex);
			}
		}

		/// <summary>
		/// Renders the host.
		/// </summary>
		private void CreateHostHtmlElement()
		{
			var div = new HtmlGenericControl("div");
			div.ID = SilverlightHostId;
			div.Style.Add(HtmlTextWriterStyle.Width, "100%");
			div.Style.Add(HtmlTextWriterStyle.Height, "100%");
			Controls.Add(div);
		}

		/// <summary>
		/// Initializes and renders the script that creates the Silverlight application inside the host element.
		/// </summary>
		private void RenderSilverlightControl()
		{
			var host = (HtmlGenericControl) FindControl(SilverlightHostId);
			if (host != null)
			{
				// ID is JavaScript-encoded and then attribute-encoded because it sits in a quoted
				// script string inside an href attribute.
				if (String.IsNullOrEmpty(DataSourcesProps))
				{
					Controls.Add(new LiteralControl("<div class=\"UserGeneric\">To link to an document libray, " +
					                                "<a href=\"javascript:MSOTlPn_ShowToolPane2Wrapper('Edit',this,'" +
					                                HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(ID)) +
					                                "');\">open the tool pane</a>" +
					                                " and then select document libary.<p/></div>"));
				}
				else
				{
					// When ActionEnabled is false, the action name, description and new-window
					// flag are all sent as empty strings.
					ActionProperties actionProps = WebHelper.Deserjson<ActionProperties>(ActionProps);
					var cust = actionProps.ActionEnabled ? actionProps.ActionName : String.Empty;
					var custDescr = actionProps.ActionEnabled ? actionProps.ActionDescr : String.Empty;
					var custInNewWindow = actionProps.ActionEnabled ? actionProps.OpenLinkInNewWindow.ToString() : String.Empty;

					string webPartUrl = Page.Request.Url.GetLeftPart(UriPartial.Path);

					// The suffix is appended to WebPartReload as text, so a token "42" with suffix
					// "7" becomes webPartReload=427.
					var updateRnd = CacheHelper.GetActualCacheVersionSuffix(SPContext.Current.Web, ID, webPartUrl);

					// tbCustomAction carries the toolbar properties passed through Serjson, and
					// webUrl is made absolute with MakeFullUrl from the web's server-relative URL.
					string @params =
						String.Format(
							"webPartUrl={0},webPartId={1},cxml={2},webPartReload={3},actionName={4},actionDescr={5},actionInNewWindow={6},tbCustomAction={7},dfltViewMode={8},webUrl={9}",
							webPartUrl,
							ID,
							"CxmlGenerator.cxml",
							WebPartReload+updateRnd,
							cust,
							custDescr,
							custInNewWindow,
							WebHelper.Serjson(ToolBarCustomActionProps),
							DefaultViewMode,
							SPContext.Current.Site.MakeFullUrl(SPContext.Current.Web.ServerRelativeUrl)
							);

					// Appending the assembly file version as the XAP query string gives each new
					// assembly build a new XAP URL.
					var fileVersion =
						FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion.ToString();

					// The default height is "450" with no unit, while the width is always "100%".
					string height = "450";
					if (!String.IsNullOrEmpty(Height))
					{
						height = Height;
					}

					// Format indices reorder the arguments, so createSL gets host client ID,
					// width, height, XAP URL and parameters in that order, each encoded for a
					// single-quoted script string.
					var literalPivot = new LiteralControl(String.Format(
						"<script type=\"text/javascript\">createSL('{4}', '{2}', '{3}', '{0}', '{1}');</script>",
						HttpUtility.JavaScriptStringEncode(SilverlightXapUrl + "?" + fileVersion),
						HttpUtility.JavaScriptStringEncode(@params),
						"100%",
						HttpUtility.JavaScriptStringEncode(height),
						HttpUtility.JavaScriptStringEncode(host.ClientID)));
					Controls.Add(literalPivot);
				}
			}
		}

		protected override void OnPreRender(EventArgs e)
		{
			RegisterClientScript();
			base.OnPreRender(e);
		}

		/// <summary>
		/// Silverlight.js is registered before SpSilverlight.js, so the first include comes first
		/// on the page.
		/// </summary>
		private void RegisterClientScript()
		{
			ClientScriptManager cs = Page.ClientScript;
			if (!cs.IsClientScriptIncludeRegistered("sl_javascript"))
			{
				cs.RegisterClientScriptInclude(GetType(), "sl_javascript",
					@"/_layouts/15/Prirador.SharePoint.PivotView/Scripts/Silverlight.js");
			}
			if (!cs.IsClientScriptIncludeRegistered("spsl_javascript"))
			{
				cs.RegisterClientScriptInclude(GetType(), "spsl_javascript",
					@"/_layouts/15/Prirador.SharePoint.PivotView/Scripts/SpSilverlight.js");
			}
		}

		/// <summary>
		/// Renders the error control.
		/// </summary>
		/// <param name="ex">The ex.</param>
		private void RenderErrorControl(Exception ex)
		{
			// Besides setting the flag, it clears everything built so far, so only the message is
			// rendered.
			_silverlightVersionNotSupported = true;
			Controls.Clear();
			Controls.Add(new LiteralControl(ex.Message));
		}

		/// <summary>
		/// Custom property tool part first and the standard one second, both collapsed.
		/// </summary>
		public override ToolPart[] GetToolParts()
		{
			var toolparts = new ToolPart[2];
			var standardToolPart = new WebPartToolPart();
			var customToolPart = new CustomPropertyToolPart();

			customToolPart.ChromeState = PartChromeState.Minimized;
			standardToolPart.ChromeState = PartChromeState.Minimized;

			toolparts[0] = customToolPart;
			toolparts[1] = standardToolPart;
			return toolparts;
		}

		/// <summary>
		/// Editors are added in the order collection, actions, facet categories and about, all
		/// collapsed.
		/// </summary>
		public override EditorPartCollection CreateEditorParts()
		{
			var editors = new List<EditorPart>();
			var pe_collection = new CollectionToolPart(
				ID + "ECollection",
				ResourceHelper.GetLocalizedString("tpCollection_ToolPartName")
				);
			var pe_facetCategories = new PivotToolPart(
				ID + "EFacetCategories",
				ResourceHelper.GetLocalizedString("tpFaceteCategories_ToolPartName")
				);
			var pe_about = new AboutToolPart(
				ID + "EAbout",
				"About Prirador PivotView"
				);
			var pe_actions = new ActionsToolPart(
				"tpActions_ToolPartName",
				ResourceHelper.GetLocalizedString("tpActions_ToolPartName")
				);
			pe_collection.CollapseState = PartChromeState.Minimized;
			pe_facetCategories.CollapseState = PartChromeState.Minimized;
			pe_actions.CollapseState = PartChromeState.Minimized;
			pe_about.CollapseState = PartChromeState.Minimized;
			editors.Add(pe_collection);
			editors.Add(pe_actions);
			editors.Add(pe_facetCategories);
			LicensePageBase.CheckLicense(new LicensePageBase(), null, false);
			editors.Add(pe_about);
			return new EditorPartCollection(editors);
		}
	}
}
