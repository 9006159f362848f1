/*
 * Renders a bulk approval screen as a web part. After a license check, it loads a user control
 * into a panel and binds it to the chosen site, list, view and folder. If the folder or list
 * cannot be found, it shows a prompt to open the tool pane instead. OnLoad runs the base load and
 * then builds the UI. Any exception in CreateChildControls or OnLoad replaces all child controls
 * with the exception message, and the part then stays in that error state.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Xml.Serialization;

using Prirador.SharePoint.BulkCheckIn.Helpers;

using Prirador.SharePoint.BulkCheckIn.UI.WebControls;

namespace Prirador.SharePoint.BulkCheckIn.UI.WebControls.WebParts
{
	[Guid("9A081DC2-7C3C-4274-B473-68BEB780A7A5")]
	public class BulkApproveWebPart : BulkBaseWebPart
	{
		#region UserControls' Paths
		private const string BulkApproveControlPath = "~/_controltemplates/Prirador.SharePoint.BulkCheckIn/BulkApproveControl.ascx";
		#endregion

		/// <summary>
		/// Set only by HandleException and never reset, so once a failure occurs both
		/// CreateChildControls and OnLoad skip their work and the error text stays the only
		/// content.
		/// </summary>
		private bool _error = false;

		/// <summary>
		/// Kept between calls to GenerateWebPartUI so that a later call clears and reuses the same
		/// pnlVTC panel.
		/// </summary>
		protected System.Web.UI.WebControls.Panel pnl;

		/// <summary>
		/// The base returns true; this part returns false so the data source editor part also lists
		/// non-library lists.
		/// </summary>
		public override bool ShowOnlyLibrariesInEditToolPart
		{
			get
			{
				return false;
			}
		}

		public BulkApproveWebPart()
		{
			this.ExportMode = WebPartExportMode.All;
		}

		protected override void CreateChildControls()
		{
			if (!this._error)
			{
				try
				{
					// Design mode and preview add a placeholder, while toolpane.aspx adds nothing;
					// in all three cases the base child controls are not created.
					if (CheckWPPreviewOrDesingMode())
					{
						return;
					}

					base.CreateChildControls();
				}
				catch (Exception ex)
				{
					HandleException(ex);
				}
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			if (!this._error)
			{
				try
				{
					base.OnLoad(e);

					GenerateWebPartUI();
				}
				catch (Exception ex)
				{
					HandleException(ex);
				}
			}
		}

		private void HandleException(Exception ex)
		{
			this._error = true;

			// Clearing first removes any license placeholder or panel already added, so only the
			// message is shown.
			this.Controls.Clear();

			this.Controls.Add(new LiteralControl(ex.Message));
		}

		public override EditorPartCollection CreateEditorParts()
		{
			List<EditorPart> listEditorParts = new List<EditorPart>();

			EDataSourceToolPart eDataSourceToolPart = new EDataSourceToolPart(this.ID + "EDataSource", "Data source");
			eDataSourceToolPart.ShowOnlyLibrariesInEditToolPart = this.ShowOnlyLibrariesInEditToolPart;
			eDataSourceToolPart.ShowOnlyApproveEnabledLists = true;
			eDataSourceToolPart.CollapseState = PartChromeState.Normal;

			listEditorParts.Add(eDataSourceToolPart);

			return new EditorPartCollection(listEditorParts);
		}

		public override ToolPart[] GetToolParts()
		{
			// The custom property tool part is placed at index 0, ahead of the standard tool part.
			ToolPart[] toolParts = new ToolPart[2];
			WebPartToolPart standardToolPart = new WebPartToolPart();
			CustomPropertyToolPart customToolPart = new CustomPropertyToolPart();
			toolParts[0] = customToolPart;
            toolParts[1] = standardToolPart;

			return toolParts;
		}

		internal override void GenerateWebPartUI()
		{
			if (CheckWPPreviewOrDesingMode()) return;

			bool result = false;

			PlaceHolder phLicense = new PlaceHolder();
			phLicense.ID = "phLicense";
			// When CheckLicense returns false, the method stops after adding the placeholder, so
			// nothing beyond the license output is rendered.
			result = LicensePartBase.CheckLicense(this, phLicense, true);

			// The placeholder is added only if no phLicense control exists yet, which avoids
			// duplicate IDs when this runs again.
			if (this.FindControl("phLicense") == null)
			{
				this.Controls.Add(phLicense);
			}

			if (!result) return;

			// Both flags are true when the item exists; if either the folder or the list is
			// missing, the user is asked to link a list.
			bool jsNotLink = WebHelper.IsFolderExists(SourceSiteUrl, SourceFolderId);
			bool libNotLink = WebHelper.IsListExists(SourceSiteUrl, SourceListId);

			if (!jsNotLink || !libNotLink)
			{
				if (pnl == null)
				{
					pnl = new Panel();
					pnl.ID = "pnlVTC";
					this.Controls.Add(pnl);
				}
				else
				{
					pnl.Controls.Clear();
				}

				// The link passes this part's ID to the client script so the tool pane opens in
				// edit mode for this web part.
				pnl.Controls.Add(new LiteralControl("<div class=\"UserGeneric\">To link to an list, <a href=\"javascript:MSOTlPn_ShowToolPane2Wrapper('Edit',this,'" + this.ID + "');\">open the tool pane</a> and then select list.<p/></div>"));

				this.Controls.Add(pnl);

				return;
			}

			BulkApproveControl bulkApproveControl = this.Page.LoadControl(BulkApproveControlPath) as BulkApproveControl;

			bulkApproveControl.ID = "vtc";
			bulkApproveControl.SourceSiteUrl = this.SourceSiteUrl;
			// Empty stored IDs become Guid.Empty; a non-empty value must parse as a GUID or new
			// Guid throws, and OnLoad then routes the exception to HandleException.
			bulkApproveControl.SourceListId = String.IsNullOrEmpty(this.SourceListId) ? Guid.Empty : new Guid(this.SourceListId);
			bulkApproveControl.SourceListViewId = String.IsNullOrEmpty(this.SourceViewId) ? Guid.Empty : new Guid(this.SourceViewId);
			bulkApproveControl.SourceFolderId = String.IsNullOrEmpty(this.SourceFolderId) ? Guid.Empty : new Guid(this.SourceFolderId);
			bulkApproveControl.RedirectUrl = this.RedirectUrl;
			bulkApproveControl.IsDialogMode = false;

			if (pnl == null)
			{
				pnl = new Panel();
				pnl.ID = "pnlVTC";
				this.Controls.Add(pnl);
				pnl.Controls.Add(bulkApproveControl);
			}
			else
			{
				pnl.Controls.Clear();
				pnl.Controls.Add(bulkApproveControl);
			}

			// IsDataBound is set to false only on the first request; on postbacks it is not
			// touched here.
			if (!this.Page.IsPostBack)
			{
				bulkApproveControl.IsDataBound = false;
			}
		}

		/// <summary>
		/// Returns true whenever the normal UI must not be built, adding a design-mode or preview
		/// placeholder where applicable.
		/// </summary>
		private bool CheckWPPreviewOrDesingMode()
		{
			if (this.DesignMode)
			{
				HtmlGenericControl htmlGenericControl = new HtmlGenericControl("div");

				htmlGenericControl.ID = "divDesignMode";
				htmlGenericControl.InnerHtml = String.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", "Design Mode");
				this.Controls.Add(htmlGenericControl);

				return true;
			}
			else if (this.Parent is WebPartPreview)
			{
				HtmlGenericControl htmlGenericControl = new HtmlGenericControl("div");

				htmlGenericControl.ID = "divDesignMode";
				htmlGenericControl.InnerHtml = String.Format("<img alt='{0}' title='{0}' src='{1}' border='0' />", "Prirador WebPart Preview", ResolveClientUrl("~/_layouts/images/Prirador.SharePoint.BulkCheckIn/Prirador.SharePoint.BulkCheckIn.Preview.PNG"));
				this.Controls.Add(htmlGenericControl);

				return true;
			}
			else if (this.Page.Request.Url.AbsolutePath.Contains("toolpane.aspx"))
			{
				return true;
			}
			else return false;
		}
	}
}
