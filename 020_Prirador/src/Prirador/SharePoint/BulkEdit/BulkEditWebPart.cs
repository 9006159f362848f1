/*
 * Hosts the bulk-edit user control as a SharePoint web part and stores its configuration as shared
 * personalizable properties: source site, list, view and folder, redirect URL, serialized field
 * settings and two flags. On every load, EnsureControl clears the child controls and runs Init.
 * Only when Init succeeds does it load BulkEditUI and copy the stored settings into it. Init and
 * MakeDesignMode stop early, with a placeholder where one applies, in design mode, in the tool
 * pane preview, on toolpane.aspx, or when no list or no existing site is configured. One editor
 * part edits the data source, and the vbeFolder query parameter can narrow the source to an
 * existing subfolder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Security.Permissions;
using System.Web;
using System.Web.Configuration;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.Helpers;
using Prirador.SharePoint.FilterExpression;
using spu = Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.BulkEdit
{
	public class BulkEditWebPart : Microsoft.SharePoint.WebPartPages.WebPart
	{
		private string _sourceFolderUrl = String.Empty;

		private string _sourceSiteUrl;

		private string _sourceListId;

		private string _sourceViewId;

		private string _redirectUrl;

		private string _strFieldsSettings;

		private bool _isTreeNodeStateCheckbox = true;

		private bool _isWfAutoStartEnables = true;

		/// <summary>
		/// User control loaded by EnsureControl once Init has passed.
		/// </summary>
		private const string userControlPath = "~/_CONTROLTEMPLATES/15/Prirador.SharePoint.BulkEdit/BulkEditUI.ascx";

		protected BulkEditUI control;

		/// <summary>
		/// Query-string key that GetVirtualFolder reads to select a subfolder of the source list.
		/// </summary>
		private const string PRIRADOR_BULK_EDIT_FOLDER_PARAMETER = "vbeFolder";

		[Personalizable(true)]
		[WebBrowsable(false)]
		[WebPartStorage(Storage.Shared)]
		public string SourceFolderUrl
		{
			get
			{
				// Null is returned as the empty string, so callers get a non-null value;
				// SourceListId, SourceViewId and RedirectUrl follow the same rule.
				if (!String.IsNullOrEmpty(_sourceFolderUrl))
					return _sourceFolderUrl;
				return String.Empty;
			}
			set { _sourceFolderUrl = value; }
		}

		[Personalizable(true)]
		[WebBrowsable(false)]
		[WebPartStorage(Storage.Shared)]
		public string SourceSiteUrl
		{
			get
			{
				// Unlike the other getters, this one also writes the empty string back into the
				// field.
				if (string.IsNullOrEmpty(_sourceSiteUrl))
				{
					_sourceSiteUrl = string.Empty;
				}

				return _sourceSiteUrl;
			}
			set { _sourceSiteUrl = value; }
		}


		[Personalizable(true)]
		[WebBrowsable(false)]
		[WebPartStorage(Storage.Shared)]
		public string SourceListId
		{
			get
			{
				if (!String.IsNullOrEmpty(_sourceListId))
					return _sourceListId;
				return String.Empty;
			}
			set { _sourceListId = value; }
		}

		[Personalizable(true)]
		[WebBrowsable(false)]
		[WebPartStorage(Storage.Shared)]
		public string SourceViewId
		{
			get
			{
				if (!String.IsNullOrEmpty(_sourceViewId))
					return _sourceViewId;
				return String.Empty;
			}
			set { _sourceViewId = value; }
		}

		[Personalizable(true)]
		[WebBrowsable(false)]
		[WebPartStorage(Storage.Shared)]
		public string RedirectUrl
		{
			get
			{
				if (!String.IsNullOrEmpty(_redirectUrl))
					return _redirectUrl;
				return String.Empty;
			}
			set { _redirectUrl = value; }
		}

		[Personalizable(true)]
		[WebBrowsable(false)]
		[WebPartStorage(Storage.Shared)]
		public string FieldsSettings
		{
			// May be null when nothing has been saved; it is passed unchanged to
			// SettingsListManager.DeserializeFields.
			get { return _strFieldsSettings; }
			set { _strFieldsSettings = value; }
		}

		[Personalizable(true)]
		[WebBrowsable(false)]
		[WebPartStorage(Storage.Shared)]
		public bool TreeNodeCheckboxState
		{
			get { return _isTreeNodeStateCheckbox; }
			set { _isTreeNodeStateCheckbox = value; }
		}

		[Personalizable(true)]
		[WebBrowsable(false)]
		[WebPartStorage(Storage.Shared)]
		public bool IsWfAutoStartEnables
		{
			get { return _isWfAutoStartEnables; }
			set { _isWfAutoStartEnables = value; }
		}

		[WebBrowsable(false)]
		public string VSourceFolder
		{
			// Recomputed on every read, and each read may open the source site.
			get { return GetVirtualFolder(); }
		}

		public BulkEditWebPart()
		{
			// Allows every property to be included when the part is exported.
			this.ExportMode = WebPartExportMode.All;
		}

		/// <summary>
		/// ReBindUI is handed to the control; OnLoad always passes false.
		/// </summary>
		internal void EnsureControl(bool ReBindUI)
		{
			// Clear Previous Controls
			Controls.Clear();

			// When Init fails, any placeholder it added stays as the only child and no UI is
			// loaded.
			if (!Init())
				return;

			control = this.Page.LoadControl(userControlPath) as BulkEditUI;
			control.SourceFolderByQuery = VSourceFolder;
			control.SourceSiteUrl = SourceSiteUrl;
			control.SourceFolderUrl = SourceFolderUrl;
			// Init only checks that the id is non-empty; the Guid constructor throws if the stored
			// text is not in a GUID format.
			control.SourceListId = new Guid(SourceListId);
			// Settings are rebuilt from the stored properties on every call, so a change in the
			// editor part takes effect on the next load.
			control.Settings = new SettingsListItem
			{
				ListViewId = SourceViewId,
				SelectedFields = SettingsListManager.DeserializeFields(FieldsSettings),
				TreeViewCheckBoxState = this.TreeNodeCheckboxState,
				WFAutoStartEnabled = this.IsWfAutoStartEnables
			};
			control.RedirectUrl = RedirectUrl;
			control.ReBindUI = ReBindUI;
			Controls.Add(control);
		}

		private bool Init()
		{
			if (MakeDesignMode())
				return false;

			// The placeholder link opens the tool pane for this part's ID, so the user can pick a
			// list.
			if (string.IsNullOrEmpty(this.SourceListId))
			{
				LiteralControl lt = new LiteralControl("<div class=\"UserGeneric\">To link to an list, <a href=\"javascript:MSOTlPn_ShowToolPane2Wrapper('Edit',this,'" + this.ID + "');\">open the tool pane</a> and then select list.<p/></div>");
				this.Controls.Add(lt);

				return false;
			}


			// A configured list on a site that no longer exists gets the same placeholder as no
			// list at all.
			if (!ListHelper.SiteExists(this.SourceSiteUrl))
			{
				LiteralControl lt = new LiteralControl("<div class=\"UserGeneric\">To link to an list, <a href=\"javascript:MSOTlPn_ShowToolPane2Wrapper('Edit',this,'" + this.ID + "');\">open the tool pane</a> and then select list.<p/></div>");
				this.Controls.Add(lt);

				return false;
			}

			return true;
		}

		protected override void OnLoad(EventArgs e)
		{
			// Runs on every request, postbacks included, so the user control is recreated each
			// time.
			EnsureControl(false);
		}

		public override System.Web.UI.WebControls.WebParts.EditorPartCollection CreateEditorParts()
		{
			List<EditorPart> editors = new List<EditorPart>();
			EditorPart edit;

			// The editor ID is built from the part's ID, so several parts on one page get distinct
			// editors.
			edit = new BulkEditEditorPart(this.ID + "EDataSource", "Data source");

			edit.ChromeState = PartChromeState.Normal;
			editors.Add(edit);

			return new EditorPartCollection(editors);
		}

		/// <summary>
		/// Returns true whenever the real UI must not be built. Design mode and preview each add a
		/// placeholder, while toolpane.aspx returns true without adding anything.
		/// </summary>
		private bool MakeDesignMode()
		{
			// while editing layout
			if (DesignMode)
			{
				HtmlGenericControl div = new HtmlGenericControl("div");
				HtmlGenericControl divDesignMode = div;
				divDesignMode.ID = "divDesignMode";
				string str_desing = "Design Mode";
				HtmlGenericControl htmlGenericControl = div;
				string str_desing_html = string.Format("<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>", str_desing);
				htmlGenericControl.InnerHtml = str_desing_html;
				this.Controls.Add(div);
				return true;
			}

			// in preview mode (inside the tool pane).
			if (Parent is WebPartPreview)
			{
				HtmlGenericControl div = new HtmlGenericControl("div");
				div.ID = "divDesignMode";
				div.InnerHtml = String.Format("<img alt='{0}' title='{0}' src='{1}' border='0' />", "Prirador WebPart Preview", base.ResolveClientUrl("~/_layouts/15/images/Prirador.SharePoint.BulkEdit/Prirador.SharePoint.BulkEdit.Preview.PNG"));
				this.Controls.Add(div);
				return true;
			}

			if (Page.Request.Url.AbsolutePath.Contains("toolpane.aspx"))
				return true;

			return false;
		}

		protected override void OnPreRender(EventArgs e)
		{
			// Any stylesheet registration error is swallowed so that pre-rendering goes on.
			try
			{
				AppScripts.AddCss(this, AppStyles.BulkEdit);
				CssRegistration.Register("forms.css");
				CssRegistration.Register("WebTaggingUI.css");

			}
			catch
			{
			}

			base.OnPreRender(e);
		}

		/// <summary>
		/// Returns null unless both vbeFolder and SourceFolderUrl are set.
		/// </summary>
		private string GetVirtualFolder()
		{
			string vbeFolder = Page.Request.QueryString[PRIRADOR_BULK_EDIT_FOLDER_PARAMETER];
			if (!string.IsNullOrEmpty(vbeFolder) && !string.IsNullOrEmpty(SourceFolderUrl))
			{
				// The list belongs to the source site, which need not be the current one.
				using (SPSite site = new SPSite(SourceSiteUrl))
				using (SPWeb web = site.OpenWeb())
				{
					// Example: root folder "Lists/Docs" and vbeFolder "/A/B" give
					// "Lists/Docs/A/B".
					string folderUrl = web.Lists[new Guid(SourceListId)].RootFolder.Url.TrimEnd('/') + "/" + vbeFolder.TrimStart('/');
					var folders = folderUrl.Split('/');
					string rootFolderUrl = folders[0]+"/";
					// Checks each prefix in turn, for example "Lists/Docs/", then "Lists/Docs/A/",
					// then "Lists/Docs/A/B/". The first missing folder makes the result null.
					for (int i = 1; i < folders.Length; i++)
					{
						rootFolderUrl += folders[i] + "/";
						if (!web.GetFolder(rootFolderUrl).Exists)
							return null;
					}
					return folderUrl;
				}
			}
			return null;
		}
	}
}
