/*
 * Web part that hosts the copy/move tree control for a source document library and stores its
 * settings as per-user personalization. The editor part and tool parts let users set the source
 * list, view, folders, destination and mode. On load, BuildControls reads these properties and
 * hands them to a tree control loaded from SPHelper.TreeControlPath. An exception during child
 * control creation or building switches the part into an invalid state, in which only the
 * exception message is shown and further building is skipped.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Design;
using System.Runtime.CompilerServices;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.FileCopyMove.Helpers;
using System.Runtime.InteropServices;

namespace Prirador.SharePoint.FileCopyMove.UI.WebControls.WebParts
{
    [Guid("9A081DC2-7C3C-4274-B473-68BEB780A7A5")]
    public class FileCopyMoveWebPart : LicensePartBase
	{
		/// <summary>
		/// Set only by SetInvalidState; from then on CreateChildControls and OnLoad skip their work
		/// for the life of this instance.
		/// </summary>
		private bool isInvalid;

		protected Panel ContentPanel;

		private string destSiteUrl = null;

		private string sourceSiteUrl = null;

		private string sourceListId = null;

		private string sourceView = null;

		private string redirectUrl = null;

		private CopyMoveModeEnum copyMoveMode;

		private bool allowChangeDestSiteUrl = false;

		private bool sourceCheckState = false;

		private DestListModeEnum destListMode;

		private string destListFilter = null;

		private string destListTitle = null;

		private string destFolder = string.Empty;

		private string sourceFolderUrl = string.Empty;

		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.User)]
		[WebPartStorage(Storage.Personal)]
		public string DestSiteUrl
		{
			get
			{
				// An unset destination falls back to the current web's URL, and that URL is stored
				// in the field so later reads return the same value.
				if (string.IsNullOrEmpty(destSiteUrl))
				{
					return destSiteUrl = SPContext.Current.Web.Url;
				}
				return destSiteUrl;
			}
			set
			{
				destSiteUrl = value;
			}
		}

		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.User)]
		[WebPartStorage(Storage.Personal)]
		public string DestFolder
		{
			get
			{
				// Null and empty both come back as an empty string, so BuildControls never
				// receives null from this and the similar string getters below.
				if (!string.IsNullOrEmpty(destFolder))
				{
					return destFolder;
				}
				return string.Empty;
			}
			set
			{
				destFolder = value;
			}
		}

		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.User)]
		[WebPartStorage(Storage.Personal)]
		public string SourceFolderUrl
		{
			get
			{
				if (!string.IsNullOrEmpty(sourceFolderUrl))
				{
					return sourceFolderUrl;
				}
				return string.Empty;
			}
			set
			{
				sourceFolderUrl = value;
			}
		}

		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.User)]
		[WebPartStorage(Storage.Personal)]
		public string SourceSiteUrl
		{
			get
			{
				// Same fallback as DestSiteUrl: on the first read the current web's URL is cached
				// in the field.
				if (string.IsNullOrEmpty(sourceSiteUrl))
				{
					sourceSiteUrl = SPContext.Current.Web.Url;
				}
				return sourceSiteUrl;
			}
			set
			{
				sourceSiteUrl = value;
			}
		}

		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.User)]
		[WebPartStorage(Storage.Personal)]
		public string SourceListId
		{
			get
			{
				if (!string.IsNullOrEmpty(sourceListId))
				{
					return sourceListId;
				}
				return string.Empty;
			}
			set
			{
				sourceListId = value;
			}
		}

		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.User)]
		[WebPartStorage(Storage.Personal)]
		public string SourceView
		{
			get
			{
				if (!string.IsNullOrEmpty(sourceView))
				{
					return sourceView;
				}
				return string.Empty;
			}
			set
			{
				sourceView = value;
			}
		}

		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.User)]
		[WebPartStorage(Storage.Personal)]
		public string RedirectUrl
		{
			get
			{
				if (!string.IsNullOrEmpty(redirectUrl))
				{
					return redirectUrl;
				}
				return string.Empty;
			}
			set
			{
				redirectUrl = value;
			}
		}

		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.User)]
		[WebPartStorage(Storage.Personal)]
		public CopyMoveModeEnum CopyMoveMode
		{
			get
			{
				return copyMoveMode;
			}
			set
			{
				copyMoveMode = value;
			}
		}

		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.User)]
		[WebPartStorage(Storage.Personal)]
		public bool AllowChangeDestSiteUrl
		{
			get
			{
				return this.allowChangeDestSiteUrl;
			}
			set
			{
				this.allowChangeDestSiteUrl = value;
			}
		}

		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.User)]
		[WebPartStorage(Storage.Personal)]
		public bool SourceCheckState
		{
			get
			{
				return this.sourceCheckState;
			}
			set
			{
				this.sourceCheckState = value;
			}
		}

		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.User)]
		[WebPartStorage(Storage.Personal)]
		public DestListModeEnum DestListMode
		{
			get
			{
				return destListMode;
			}
			set
			{
				destListMode = value;
			}
		}

		[WebBrowsable(false)]
		[Personalizable(PersonalizationScope.User)]
		[WebPartStorage(Storage.Personal)]
		public string DestListFilter
		{
			get
			{
				if (!string.IsNullOrEmpty(destListFilter))
				{
					return destListFilter;
				}
				return string.Empty;
			}
			set
			{
				destListFilter = value;
			}
		}

        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.User)]
        [WebPartStorage(Storage.Personal)]
		public string DestListTitle
		{
			get
			{
				if (!string.IsNullOrEmpty(destListTitle))
				{
					return destListTitle;
				}
				return string.Empty;
			}
			set
			{
				destListTitle = value;
			}
		}

		public FileCopyMoveWebPart()
		{
			// Allows every property to be exported, so the personalized settings travel with the
			// part when it is exported.
			ExportMode = WebPartExportMode.All;
		}

		protected override void CreateChildControls()
		{
			// Once the part is invalid, base child control creation is skipped. A failure here
			// replaces the controls with the error message.
			if (!isInvalid)
			{
				try
				{
					base.CreateChildControls();
				}
				catch (Exception e)
				{
					SetInvalidState(e);
				}
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			// base.OnLoad runs only while the part is valid. Errors from BuildControls are caught
			// and shown as the part's content instead.
			if (!isInvalid)
			{
				base.OnLoad(e);
				try
				{
					BuildControls();
				}
				catch (Exception ex)
				{
					SetInvalidState(ex);
				}
			}
		}

		private void SetInvalidState(Exception e)
		{
			isInvalid = true;
			// Clears whatever was built so far, so the message is the only content rendered.
			base.Controls.Clear();
			base.Controls.Add(new LiteralControl(e.Message));
		}

		public override EditorPartCollection CreateEditorParts()
		{
			System.Collections.Generic.List<EditorPart> list = new System.Collections.Generic.List<EditorPart>();
			// The editor part's ID is derived from this part's ID, so several instances on one
			// page get distinct editor IDs.
			FileCopyMoveEditorPart item = new FileCopyMoveEditorPart(ID + "EDataSource", "Data source")
			{
				CollapseState = PartChromeState.Normal
			};
			list.Add(item);
			return new EditorPartCollection(list);
		}

		public override ToolPart[] GetToolParts()
		{
			WebPartToolPart webPartToolPart = new WebPartToolPart();
			CustomPropertyToolPart customPropertyToolPart = new CustomPropertyToolPart();
			return new ToolPart[2]
			{
				customPropertyToolPart,
				webPartToolPart
			};
		}

		internal void BuildControls()
		{
			// The panel is created once and reused; on a later call its children are cleared
			// before the content is rebuilt.
			if (ContentPanel == null)
			{
				ContentPanel = new Panel
				{
					ID = "pnlVTC"
				};
				Controls.Add(ContentPanel);
			}
			else
			{
				ContentPanel.Controls.Clear();
			}
			// Without a source library, the part shows a prompt whose link opens the tool pane for
			// this part's ID, and returns there.
			if (string.IsNullOrEmpty(SourceListId))
			{
				ContentPanel.Controls.Add(new LiteralControl("<div class=\"UserGeneric\">To link to an document libray, <a href=\"javascript:MSOTlPn_ShowToolPane2Wrapper('Edit',this,'" + ID + "');\">open the tool pane</a> and then select document libary.<p/></div>"));
				Controls.Add(ContentPanel);
				return;
			}
			// The tree control is added on every load, but its properties are set and
			// ConfigureControls is called only on the first request or while the page is in design
			// mode; ordinary postbacks skip that block.
			PriradorTreeControl priradorTreeControl = Page.LoadControl(SPHelper.TreeControlPath) as PriradorTreeControl;
			priradorTreeControl.ID = "vtc";
			ContentPanel.Controls.Add(priradorTreeControl);
			if (base.WebPartManager.DisplayMode.AllowPageDesign || !Page.IsPostBack)
			{
				priradorTreeControl.IsWebPart = true;
				// SourceListId and SourceView must parse as GUIDs. For example, an empty
				// SourceView makes new Guid throw a FormatException, which OnLoad catches and
				// shows in place of the tree.
				priradorTreeControl.SourceListId = new Guid(SourceListId);
				priradorTreeControl.SourceFolderUrl = SourceFolderUrl;
				priradorTreeControl.DestFolderUrl = DestFolder;
				priradorTreeControl.DestListTitle = DestListTitle;
				priradorTreeControl.DestListFilter = DestListFilter;
				priradorTreeControl.SourceSiteUrl = SourceSiteUrl;
				priradorTreeControl.DestSiteUrl = DestSiteUrl;
				priradorTreeControl.DestListMode = DestListMode;
				priradorTreeControl.SourceListViewId = new Guid(SourceView);
				// The settings object carries only the cross-site flag here, taken from
				// AllowChangeDestSiteUrl.
				priradorTreeControl.Settings = new SettingsListItem
				{
					AllowCrossSiteOperation = AllowChangeDestSiteUrl
				};
				priradorTreeControl.RedirectUrl = RedirectUrl;
				priradorTreeControl.CopyMoveMode = CopyMoveMode;
				priradorTreeControl.SourceCheckState = SourceCheckState;
				priradorTreeControl.ConfigureControls();
			}
		}
	}
}
