/*
 * Lets an editor pick a source site, list, folder and view and a destination site, list or list
 * filter for the copy/move web part, and keeps those choices in ViewState. OnInit wires the
 * refresh and list-change handlers and sets localized captions. Each handler opens the site typed
 * in a text box and rebinds the matching dropdowns. LoadSettings pushes the stored properties into
 * the controls, and SaveSettings reads the controls back into the properties, so the host calls
 * LoadSettings to show saved values and SaveSettings before reading them. RefreshViewDropDown is
 * shared by load and the source handlers and fills the view list with the list's views plus extra
 * filter entries.
 */
using System;
using System.Web;
using System.Web.SessionState;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;
using System.Web.Script.Serialization;
using System.Web.Configuration;
using Prirador.SharePoint.FileCopyMove.Helpers;
using System.Linq;

namespace Prirador.SharePoint.FileCopyMove
{
	/// <summary>
	/// ToolPart Client-side binding
	/// </summary>
	public class DataSourceToolPart : UserControl
	{
		#region Controls

		protected Label lblSourceSiteUrl;
		protected Label lblSourceList;
		protected Label lblSourceFolder;
		protected Label lblSourceView;
		protected Label lblRedirectUrl;
		protected Label lblCopyMoveMode;
		protected Label lblDestSiteUrl;
		protected Label lblDestFolder;
		protected Button btnSourceRefresh;
		protected Button btnDestRefresh;
		protected TextBox tbxSourceSiteUrl;
		protected TextBox tbxSourceFolder;
		protected TextBox tbxDestSiteUrl;
		protected TextBox tbxDestFolder;
		protected TextBox tbxRedirectUrl;
		protected TextBox tbxListModeFilter;
		protected DropDownList ddlSourceList;
		protected DropDownList ddlSourceView;
		protected DropDownList ddlDestList;
		protected RadioButtonList rblCopyMoveMode;
		protected RadioButton rbtnListModeAll;
		protected RadioButton rbtnListModeSingle;
		protected RadioButton rbtnListModeFilter;
		protected CheckBox cbAllowDestChangeSiteUrl;
		protected CheckBox cbSourceCheckState;

		#endregion Controls


		#region Data properties

		/// <summary>
		/// Source site url
		/// </summary>
		public string SourceSiteUrl
		{
			// Every property here reads ViewState and falls back to a default when the key was
			// never set: empty string for text, false for flags, and GenericList, CopyMove and All
			// for the enums. Some keys differ from the property names, so the key string, not the
			// property name, must stay stable for saved state to load.
			get { return ViewState["SourceSiteUrl"] == null ? string.Empty : (string)ViewState["SourceSiteUrl"]; }
			set { ViewState["SourceSiteUrl"] = value; }
		}

		/// <summary>
		/// Source list id
		/// </summary>
		public string SourceListId
		{
			get { return ViewState["SourceListId"] == null ? string.Empty : (string)ViewState["SourceListId"]; }
			set { ViewState["SourceListId"] = value; }
		}

		/// <summary>
		/// Source list base type
		/// </summary>
		SPBaseType SourceListBaseType
		{
			get { return ViewState["SourceListBaseType"] == null ? SPBaseType.GenericList : (SPBaseType)ViewState["SourceListBaseType"]; }
			set { ViewState["SourceListBaseType"] = value; }
		}

		/// <summary>
		/// Source folder url
		/// </summary>
		public string SourceFolderUrl
		{
			get { return ViewState["SourceFolder"] == null ? string.Empty : (string)ViewState["SourceFolder"]; }
			set { ViewState["SourceFolder"] = value; }
		}

		/// <summary>
		/// Source view id
		/// </summary>
		public string SourceViewId
		{
			get { return ViewState["SourceView"] == null ? string.Empty : (string)ViewState["SourceView"]; }
			set { ViewState["SourceView"] = value; }
		}


		/// <summary>
		/// Dest site url
		/// </summary>
		public string DestSiteUrl
		{
			get { return ViewState["DestSiteUrl"] == null ? string.Empty : (string)ViewState["DestSiteUrl"]; }
			set { ViewState["DestSiteUrl"] = value; }
		}

		/// <summary>
		/// Dest list title
		/// </summary>
		public string DestListTitle
		{
			get { return ViewState["DestListTitle"] == null ? string.Empty : (string)ViewState["DestListTitle"]; }
			set { ViewState["DestListTitle"] = value; }
		}

		/// <summary>
		/// dest folder url
		/// </summary>
		public string DestFolderUrl
		{
			get { return ViewState["DestFolder"] == null ? string.Empty : (string)ViewState["DestFolder"]; }
			set { ViewState["DestFolder"] = value; }
		}


		/// <summary>
		/// Allow change dest site mode
		/// </summary>
		public bool AllowChangeDestSiteUrl
		{
			get { return ViewState["AllowChangeDestSiteUrl"] == null ? false : (bool)ViewState["AllowChangeDestSiteUrl"]; }
			set { ViewState["AllowChangeDestSiteUrl"] = value; }
		}


		/// <summary>
		/// Stored like the others; LoadSettings copies it into cbSourceCheckState and SaveSettings
		/// reads it back from that check box.
		/// </summary>
		public bool SourceCheckState
		{
			get { return ViewState["SourceCheckState"] == null ? false : (bool)ViewState["SourceCheckState"]; }
			set { ViewState["SourceCheckState"] = value; }
		}

		/// <summary>
		/// Copy move mode
		/// </summary>
		public CopyMoveModeEnum CopyMoveMode
		{
			get { return ViewState["CopyMoveMode"] == null ? CopyMoveModeEnum.CopyMove : (CopyMoveModeEnum)ViewState["CopyMoveMode"]; }
			set { ViewState["CopyMoveMode"] = value; }
		}

		/// <summary>
		/// Dest list mode
		/// </summary>
		public DestListModeEnum DestListMode
		{
			get { return ViewState["DestListMode"] == null ? DestListModeEnum.All : (DestListModeEnum)ViewState["DestListMode"]; }
			set { ViewState["DestListMode"] = value; }
		}

		/// <summary>
		/// Redirect url
		/// </summary>
		public string RedirectUrl
		{
			get { return ViewState["RedirectUrl"] == null ? string.Empty : (string)ViewState["RedirectUrl"]; }
			set { ViewState["RedirectUrl"] = value; }
		}

		/// <summary>
		/// Dest list filter
		/// </summary>
		public string DestListFilter
		{
			get { return ViewState["DestListFilter"] == null ? string.Empty : (string)ViewState["DestListFilter"]; }
			set { ViewState["DestListFilter"] = value; }
		}

		#endregion Data properties


		#region Toolpart events

		/// <summary>
		/// Init event
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			//Init registered events
			InitEvents();
			InitResources();

		}

		/// <summary>
		/// Init resources
		/// </summary>
		private void InitResources()
		{
			lblSourceSiteUrl.Text = lblSourceSiteUrl.Text = ResourceHelper.GetLocalizedString("Site_Url");
			btnSourceRefresh.Text = ResourceHelper.GetLocalizedString("Button_Refresh");
			lblSourceList.Text = ResourceHelper.GetLocalizedString("Label_List");
			lblSourceFolder.Text = ResourceHelper.GetLocalizedString("Label_Folder");
			lblSourceView.Text = ResourceHelper.GetLocalizedString("Label_View");
			lblDestSiteUrl.Text = ResourceHelper.GetLocalizedString("Destination_site_url");
			btnDestRefresh.Text = ResourceHelper.GetLocalizedString("Button_Refresh");
			cbAllowDestChangeSiteUrl.Text = ResourceHelper.GetLocalizedString("AllowChangeSiteUrl");
			rbtnListModeAll.Text = ResourceHelper.GetLocalizedString("rbntListModeAll");
			rbtnListModeSingle.Text = ResourceHelper.GetLocalizedString("rbtnListModeSingle");
			rbtnListModeFilter.Text = ResourceHelper.GetLocalizedString("rbtnListModeFilter");
			lblDestFolder.Text = ResourceHelper.GetLocalizedString("Dest_folder");
			lblRedirectUrl.Text = ResourceHelper.GetLocalizedString("Label_RedirectUrl");
			lblCopyMoveMode.Text = ResourceHelper.GetLocalizedString("Label_CopyMoveMode");
			cbSourceCheckState.Text = ResourceHelper.GetLocalizedString("SourceCheckState");
		}

		/// <summary>
		/// Init events methods
		/// </summary>
		private void InitEvents()
		{
			//Bind source list events
			btnSourceRefresh.Click += new EventHandler(btSourceRefresh_Click);
			ddlSourceList.SelectedIndexChanged += new EventHandler(ddlSourceList_SelectedIndexChanged);

			//Bind destination list events
			btnDestRefresh.Click += new EventHandler(btDestRefresh_Click);
		}

		/// <summary>
		/// Source refresh button click
		/// </summary>
		private void btSourceRefresh_Click(object sender, EventArgs e)
		{
            // Opens the site from the text box rather than the stored SourceSiteUrl, so a typed
            // but unsaved URL takes effect. After rebinding, the selected list value must parse as
            // a Guid; if the dropdown ends up empty, SelectedValue is an empty string and the Guid
            // constructor throws. The list's base type is kept in ViewState, and its views are
            // refreshed together with the settings-driven filter entries.
            using (SPSite srcSite = new SPSite(tbxSourceSiteUrl.Text))
            {
                using (SPWeb srcWeb = srcSite.OpenWeb())
                {
                    //Refresh source lists dropdown
                    SPHelper.BindVisibleLists(ddlSourceList, srcWeb);

                    //Refresh source views dropdown
                    SPList list = srcWeb.Lists[new Guid(ddlSourceList.SelectedValue)];
                    //
                    SourceListBaseType = list.BaseType;
                    SettingsListItem listSetting = SettingsListManager.GetSettings(list);
                    RefreshViewDropDown(list, listSetting);

                }
            }
		}

		/// <summary>
		/// Source list selected index changed
		/// </summary>
		private void ddlSourceList_SelectedIndexChanged(object sender, EventArgs e)
		{
            // Same steps as the refresh button but without rebinding the lists, so the views
            // follow the newly picked list while the list dropdown keeps its items.
            using (SPSite srcSite = new SPSite(tbxSourceSiteUrl.Text))
            {
                using (SPWeb srcWeb = srcSite.OpenWeb())
                {
                    SPList list = srcWeb.Lists[new Guid(ddlSourceList.SelectedValue)];
                    //
                    SourceListBaseType = list.BaseType;
                    SettingsListItem listSetting = SettingsListManager.GetSettings(list);
                    RefreshViewDropDown(list, listSetting);
                }
            }
		}

		/// <summary>
		/// Dest refresh button click
		/// </summary>
		private void btDestRefresh_Click(object sender, EventArgs e)
		{
            // Only rebinds the destination list dropdown; the destination folder and filter text
            // boxes are left as they are.
            using (SPSite srcSite = new SPSite(tbxDestSiteUrl.Text))
            {
                using (SPWeb srcWeb = srcSite.OpenWeb())
                {
                    //Refresh dest lists dropdown
                    SPHelper.BindVisibleLists(ddlDestList, srcWeb);
                }
            }
		}

		/// <summary>
		/// Init dest list mode radio buttons
		/// </summary>
		private void InitDestListModesRadioButtons()
		{
			// Each button is checked exactly when the stored DestListMode matches it, so the
			// stored mode decides the radio group on load.
			this.rbtnListModeAll.Checked = (this.DestListMode == DestListModeEnum.All);
			this.rbtnListModeSingle.Checked = (this.DestListMode == DestListModeEnum.Single);
			this.rbtnListModeFilter.Checked = (this.DestListMode == DestListModeEnum.Filter);
		}

		#endregion Toolpart events


		#region Helper methods

		/// <summary>
		/// Apply changes for Tool Part
		/// </summary>
		internal void LoadSettings()
		{
			// CatchAccessDeniedException is switched off so that an access-denied error while
			// opening the sites or lists reaches the caller as an exception instead of being
			// handled by SharePoint. The finally block restores the earlier value even when
			// something throws.
			var oldCatchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
			SPSecurity.CatchAccessDeniedException = false;
			try
			{
				using (SPSite srcSite = new SPSite(this.SourceSiteUrl))
				{
					using (SPWeb srcWeb = srcSite.OpenWeb())
					{

						//Source properties init
						this.tbxSourceSiteUrl.Text = this.SourceSiteUrl;
						// The source list dropdown must be bound before its SelectedValue is read
						// below; the saved SourceListId is passed in for selection.
						SPHelper.BindVisibleListsByValue(this.ddlSourceList, srcWeb, this.SourceListId);
						//
						this.SourceListBaseType = srcWeb.Lists[new Guid(ddlSourceList.SelectedValue)].BaseType;
						this.tbxSourceFolder.Text = this.SourceFolderUrl;
						//
						SPList list = srcWeb.Lists[new Guid(ddlSourceList.SelectedValue)];
						//
						var listSetting = SettingsListManager.GetSettings(list);
						// tbxSourceSiteUrl was filled above, and AddAdvancedFilterToDropDown reads
						// that text box for the taxonomy check, so that assignment must come
						// before this call. Selecting the saved SourceViewId happens only after
						// this call, once the dropdown holds all view and filter entries.
						RefreshViewDropDown(list, listSetting);
						SPHelper.SelectListItem(this.ddlSourceView, this.SourceViewId, ItemMatchMode.Value);

					}
				}

				//Destination properties init
				using (SPSite destSite = new SPSite(this.DestSiteUrl))
				{
					using (SPWeb destWeb = destSite.OpenWeb())
					{
						this.tbxDestSiteUrl.Text = this.DestSiteUrl;

						this.cbAllowDestChangeSiteUrl.Checked = AllowChangeDestSiteUrl;
						//
						SPHelper.BindVisibleListsSelected(this.ddlDestList, destWeb, this.DestListTitle, ItemMatchMode.Text);
						// The list title, folder and filter are all shown whatever the list mode
						// is, because SaveSettings keeps values from an earlier mode in ViewState.
						this.tbxDestFolder.Text = this.DestFolderUrl;
						this.tbxListModeFilter.Text = DestListFilter;
					}
				}

			}
			finally
			{
				SPSecurity.CatchAccessDeniedException = oldCatchAccessDeniedException;
			}
			//
			this.cbSourceCheckState.Checked = this.SourceCheckState;
			//
			CopyMoveModeEnum copyMove = CopyMoveMode;
			// The radio list item values must equal the CopyMoveModeEnum member names: the mode is
			// matched by ToString() here and parsed back with Enum.Parse in SaveSettings.
			SPHelper.SelectItem(this.rblCopyMoveMode, copyMove.ToString(), ItemMatchMode.Value);

			// SaveSettings stores RedirectUrl URL-encoded, so it is decoded before display; for
			// example, a saved "%2fsites%2fa" shows as "/sites/a".
			this.tbxRedirectUrl.Text = HttpUtility.UrlDecode(RedirectUrl);
			//
			InitDestListModesRadioButtons();
		}

		/// <summary>
		/// Extension for refresh ddl view
		/// </summary>
		private void RefreshViewDropDown(SPList list, SettingsListItem settings)
		{
			// Items are rebuilt in this order: the list's views from BindViews, then the tree-view
			// entry inserted at index 0, then the optional filter entries appended. The loop
			// selects the first item whose value equals settings.DefaultFilter and stops; with no
			// match, the selection is left as the dropdown has it. For example, a DefaultFilter
			// equal to Guid.Empty's string picks the tree-view entry at index 0.
			SPHelper.BindViews(this.ddlSourceView, list);

			AddAdvancedFilterToDropDown(settings, list.ID);

			for (int i = 0; i < ddlSourceView.Items.Count; i++)
			{
				if (ddlSourceView.Items[i].Value.Equals(settings.DefaultFilter))
				{
					ddlSourceView.Items[i].Selected = true;
					break;
				}
			}
		}

		/// <summary>
		/// Extension for refresh ddl view
		/// </summary>
		private void AddAdvancedFilterToDropDown(SettingsListItem settings, Guid listId)
		{
			// The tree-view entry is always added, with Guid.Empty's string as its value, and
			// SaveSettings stores that string as SourceViewId when this entry is chosen.
			ddlSourceView.Items.Insert(0, new ListItem(ResourceHelper.GetLocalizedString("Tree_View"), Guid.Empty.ToString()));

			if (settings.IsEnableCamlFilter)
			{
				ddlSourceView.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Caml_Builder"), Constants.FeatureGuidB));
			}

			if (settings.IsEnableFastSearch)
			{
				ddlSourceView.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Fast_Search"), Constants.FeatureGuidC));
			}

			// The taxonomy entry needs the setting turned on, a taxonomy session for the site in
			// tbxSourceSiteUrl, and at least one taxonomy field on the list. The && operator stops
			// at the first false, so both site lookups are skipped when the setting is off.
			if (settings.IsEnableTaxonomy && 
                TaxonomyUtils.HasTaxonomy(this.tbxSourceSiteUrl.Text) &&
                TaxonomyUtils.CheckExistingMetadataFields(this.tbxSourceSiteUrl.Text, listId))
			{
				ddlSourceView.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("TaxonomyPicker"), Constants.FeatureGuidD));
			}
		}
		#endregion Helper methods


		#region Get Set
		/// <summary>
		/// Set to value to all fields
		/// </summary>
		internal void SaveSettings()
		{
			//Source params
			this.SourceSiteUrl = this.tbxSourceSiteUrl.Text;
			// The list dropdown value is the list id string that LoadSettings later turns back
			// into a Guid.
			this.SourceListId = this.ddlSourceList.SelectedValue;

			string modeText = this.ddlSourceList.SelectedItem.Text;
			this.SourceFolderUrl = this.tbxSourceFolder.Text;
			this.SourceViewId = this.ddlSourceView.SelectedValue;

			//Destination params
			this.DestSiteUrl = this.tbxDestSiteUrl.Text;
			//Dest list mode

			if (this.rbtnListModeAll.Checked)
			{
				// Only the branch for the checked mode writes its fields: Single stores the list
				// title and folder, and Filter stores the filter text. The other mode's values
				// stay in ViewState from earlier saves, and if no radio button is checked,
				// DestListMode keeps its previous value.
				DestListMode = DestListModeEnum.All;
			}
			else if (this.rbtnListModeSingle.Checked)
			{
				DestListMode = DestListModeEnum.Single;
				// The destination list is saved by its display text, matching how LoadSettings
				// reselects it by text.
				DestListTitle = this.ddlDestList.SelectedItem.Text;
				DestFolderUrl = this.tbxDestFolder.Text;
			}
			else if (this.rbtnListModeFilter.Checked)
			{
				DestListMode = DestListModeEnum.Filter;
				DestListFilter = this.tbxListModeFilter.Text;
			}

			RedirectUrl = HttpUtility.UrlEncode(this.tbxRedirectUrl.Text);

			// Enum.Parse throws when no copy/move option is selected, because SelectedValue is
			// then an empty string.
			CopyMoveMode = (CopyMoveModeEnum)Enum.Parse(typeof(CopyMoveModeEnum), this.rblCopyMoveMode.SelectedValue);

			this.AllowChangeDestSiteUrl = this.cbAllowDestChangeSiteUrl.Checked;
			this.SourceCheckState = this.cbSourceCheckState.Checked;
		}

		#endregion
	}
}
