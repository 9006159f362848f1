/*
 * Backs a SharePoint settings page that edits one SettingsListItem in one of three scopes: farm
 * when the isFarm query value is present, a single list when listId is present, and otherwise
 * neither. OnInit sets the localized labels and wires the buttons and the auto-postback follow
 * checkbox. OnLoad fetches the item through Helpers.cu.aym and copies it into the controls on the
 * first request only, so posted values survive postbacks. Save reads the controls back into a
 * freshly fetched item, clamps the numbers, stores it through one of three Helpers.cu calls chosen
 * by scope, then redirects; Cancel only redirects.
 */
namespace Prirador.SharePoint.FileDownloader {
	public class FileDownloaderSettings : Microsoft.SharePoint.WebControls.LayoutsPageBase {

		protected Microsoft.SharePoint.WebControls.InputFormSection ifsFollowWebSettings;

		protected Microsoft.SharePoint.WebControls.InputFormControl ifcFollowWebSettings;

		protected System.Web.UI.WebControls.CheckBox cbFollowWebSettings;

		protected Microsoft.SharePoint.WebControls.InputFormSection ifsFileSizeLimit;

		protected Microsoft.SharePoint.WebControls.InputFormControl ifcFileSizeLimit;

		protected System.Web.UI.WebControls.TextBox tbxFileSizeLimit;

		protected Microsoft.SharePoint.WebControls.InputFormSection ifsCamlSettings;

		protected Microsoft.SharePoint.WebControls.InputFormControl ifcCamlEnable;

		protected System.Web.UI.WebControls.CheckBox cbCamlFilterEnable;

		protected Microsoft.SharePoint.WebControls.InputFormSection ifsFastSearchSettings;

		protected Microsoft.SharePoint.WebControls.InputFormControl ifcFastSearchEnable;

		protected System.Web.UI.WebControls.CheckBox cbFastSearchEnable;

		protected Microsoft.SharePoint.WebControls.InputFormControl ifcFastSearchResultLenght;

		protected System.Web.UI.WebControls.TextBox txbFastSearchResultLenght;

		protected Microsoft.SharePoint.WebControls.InputFormControl ifcFastSearchFieldsPicker;

		protected Prirador.SharePoint.AdvancedFilter.Settings.FieldsPicker fieldsPicker;

		protected Microsoft.SharePoint.WebControls.InputFormSection ifsTaxonomySettings;

		protected Microsoft.SharePoint.WebControls.InputFormControl ifcTaxonomyEnable;

		protected System.Web.UI.WebControls.CheckBox cbTaxonomyEnable;

		protected Microsoft.SharePoint.WebControls.InputFormSection ifsLimitView;

		protected Microsoft.SharePoint.WebControls.InputFormControl ifcLimitView;

		protected System.Web.UI.WebControls.TextBox txbLimitView;

		protected Microsoft.SharePoint.WebControls.InputFormSection ifsDefaultFilter;

		protected Microsoft.SharePoint.WebControls.InputFormControl ifcDefaultFilter;

		protected System.Web.UI.WebControls.DropDownList ddlDefaultFilter;

		protected Microsoft.SharePoint.WebControls.InputFormSection ifsAllowLink;

		protected Microsoft.SharePoint.WebControls.InputFormControl ifcAllowLink;

		protected System.Web.UI.WebControls.CheckBox cbAllowLink;

		protected System.Web.UI.WebControls.Button btnSave;

		protected System.Web.UI.WebControls.Button btnCancel;

		/// <summary>
		/// Cache for CurrentList; it stays null when no listId was posted.
		/// </summary>
		private Microsoft.SharePoint.SPList currentList;

		/// <summary>
		/// Looked up once per request from the current web by ListId and reused afterwards; null
		/// whenever ListId is Guid.Empty.
		/// </summary>
		private Microsoft.SharePoint.SPList CurrentList {
			get {
				if (currentList == null && ListId != System.Guid.Empty) {
					Microsoft.SharePoint.SPWeb web = Microsoft.SharePoint.SPContext.Current.Web;
					currentList = web.Lists[ListId];
				}

				return currentList;
			}
		}

		/// <summary>
		/// Parsed from the listId request value on every read; a missing or empty value gives
		/// Guid.Empty, and text that is not a GUID makes the Guid constructor throw
		/// FormatException.
		/// </summary>
		protected System.Guid ListId {
			get {
				string listId = Request["listId"];
				if (string.IsNullOrEmpty(listId)) {
					return System.Guid.Empty;
				}

				return new System.Guid(listId);
			}
		}

		/// <summary>
		/// True for any non-empty isFarm request value, whatever its text, so isFarm=0 still counts
		/// as farm scope.
		/// </summary>
		protected bool IsFarm {
			get {
				string listId = Request["isFarm"];
				if (string.IsNullOrEmpty(listId)) {
					return false;
				}

				return true;
			}
		}

		/// <summary>
		/// InitLocalizedTexts reads CurrentList here, which fills the currentList field early;
		/// LoadDataFromSettings later relies on that field rather than the property.
		/// </summary>
		protected override void OnInit(System.EventArgs e) {
			base.OnInit(e);
			InitLocalizedTexts();
			AttachEventHandlers();
		}

		protected override void OnPreRender(System.EventArgs e) {
			base.OnPreRender(e);
			RegisterScripts();
		}

		/// <summary>
		/// Runs on every request from OnPreRender and registers jQuery, the ID variable block and
		/// settings.js, in that order.
		/// </summary>
		private void RegisterScripts() {
			System.Web.UI.ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "jquery-1.10.2.min.js", "/_layouts/Prirador.SharePoint.FileDownloader/Scripts/jquery-1.10.2.min.js");
			System.Web.UI.ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "globalVariable", GetClientVariablesScript(), true);
			System.Web.UI.ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "settings.js", "/_layouts/Prirador.SharePoint.FileDownloader/Scripts/settings.js");
		}

		/// <summary>
		/// Builds one JavaScript global per control, named after its server ID and holding its
		/// rendered ClientID, for example var txbLimitView = "&lt;client id&gt;"; so settings.js
		/// can find the elements.
		/// </summary>
		private string GetClientVariablesScript() {
			System.Text.StringBuilder sb = new System.Text.StringBuilder();

			sb.Append(string.Format("var {0} = \"{1}\";", cbFollowWebSettings.ID, cbFollowWebSettings.ClientID));

			sb.Append(string.Format("var {0} = \"{1}\";", tbxFileSizeLimit.ID, tbxFileSizeLimit.ClientID));

			sb.Append(string.Format("var {0} = \"{1}\";", cbCamlFilterEnable.ID, cbCamlFilterEnable.ClientID));

			sb.Append(string.Format("var {0} = \"{1}\";", cbFastSearchEnable.ID, cbFastSearchEnable.ClientID));

			sb.Append(string.Format("var {0} = \"{1}\";", txbFastSearchResultLenght.ID, txbFastSearchResultLenght.ClientID));

			sb.Append(string.Format("var {0} = \"{1}\";", cbTaxonomyEnable.ID, cbTaxonomyEnable.ClientID));

			// The fields picker appends its own script text between the other declarations.
			sb.Append(fieldsPicker.ഈ());

			sb.Append(string.Format("var {0} = \"{1}\";", txbLimitView.ID, txbLimitView.ClientID));

			sb.Append(string.Format("var {0} = \"{1}\";", ddlDefaultFilter.ID, ddlDefaultFilter.ClientID));

			return sb.ToString();
		}

		/// <summary>
		/// AutoPostBack is set in code, so ticking the follow checkbox posts back at once and
		/// raises CheckedChanged on the server.
		/// </summary>
		private void AttachEventHandlers() {
			btnSave.Click += new System.EventHandler(btnSave_Click);
			btnCancel.Click += new System.EventHandler(btnCancel_Click);
			cbFollowWebSettings.AutoPostBack = true;
			cbFollowWebSettings.CheckedChanged += new System.EventHandler(cbFollowWebSettings_CheckedChanged);
		}

		/// <summary>
		/// Only a tick reloads values; unticking leaves the current control values as they are.
		/// </summary>
		private void cbFollowWebSettings_CheckedChanged(object sender, System.EventArgs e) {
			// Farm scope has no higher level to follow, so the handler does nothing there.
			if (!IsFarm && (sender as System.Web.UI.WebControls.CheckBox).Checked) {
				SettingsListItem settings;
				if (CurrentList == null) {
					// With no list, the item comes from Helpers.cu.ayj; with a list, from
					// Helpers.cu.aym with the farm flag false.
					settings = Prirador.SharePoint.FileDownloader.Helpers.cu.ayj();
				}
				else {
					settings = Prirador.SharePoint.FileDownloader.Helpers.cu.aym(false, CurrentList);
				}

				settings.FollowWebSettings = (sender as System.Web.UI.WebControls.CheckBox).Checked;
				// LoadDataFromSettings adds the drop-down entries again, so the old entries are
				// cleared first to avoid duplicates.
				ddlDefaultFilter.Items.Clear();
				LoadDataFromSettings(settings);
			}
		}

		private void btnCancel_Click(object sender, System.EventArgs e) {
			GoToListSettings();
		}

		private void btnSave_Click(object sender, System.EventArgs e) {
			SaveDataFromUI();
			GoToListSettings();
		}

		/// <summary>
		/// Starts from the stored item, so any property not copied from the controls keeps its
		/// saved value.
		/// </summary>
		private void SaveDataFromUI() {
			SettingsListItem settingsListItem = Helpers.cu.aym(IsFarm, CurrentList);

			settingsListItem.FollowWebSettings = cbFollowWebSettings.Checked;
			int filesSize = 0;
			// TryParse leaves 0 when parsing fails, and negatives are clamped to 0: "20" gives 20,
			// "-5" gives 0, "abc" gives 0, and "99999999999" overflows int and gives 0.
			int.TryParse(tbxFileSizeLimit.Text, out filesSize);
			settingsListItem.MaxFilesSize = filesSize >= 0 ? filesSize : 0;
			settingsListItem.IsEnableCamlFilter = cbCamlFilterEnable.Checked;
			settingsListItem.IsEnableFastSearch = cbFastSearchEnable.Checked;
			int resultLenght = 0;
			int.TryParse(txbFastSearchResultLenght.Text, out resultLenght);
			settingsListItem.FastSearchResultLenght = resultLenght >= 0 ? resultLenght : 0;
			int limitView = 0;
			int.TryParse(txbLimitView.Text, out limitView);
			settingsListItem.LimitView = limitView >= 0 ? limitView : 0;
			settingsListItem.IsEnableTaxonomy = cbTaxonomyEnable.Checked;
			settingsListItem.IsAllowHyperLink = cbAllowLink.Checked;

			// The farm and no-list branches save the item without touching DefaultFilter or
			// FastSearchSelectedFields, because those controls only matter when a list is known.
			if (IsFarm) {
				Prirador.SharePoint.FileDownloader.Helpers.cu.ആ(settingsListItem);
			}
			else {
				if (CurrentList == null) {
					Prirador.SharePoint.FileDownloader.Helpers.cu.ഈ(settingsListItem);
				}
				else {
					// Stores the drop-down value, which is either one of the fixed GUID strings or
					// a view ID.
					settingsListItem.DefaultFilter = ddlDefaultFilter.SelectedValue;
					settingsListItem.FastSearchSelectedFields = fieldsPicker.അ();
					Prirador.SharePoint.FileDownloader.Helpers.cu.ഇ(CurrentList, settingsListItem);
				}
			}
		}

		/// <summary>
		/// The follow section uses farm wording only when there is neither a list nor farm scope,
		/// and web wording in every other case.
		/// </summary>
		private void InitLocalizedTexts() {
			if (CurrentList == null && !IsFarm) {
				ifsFollowWebSettings.Title = Prirador.Helpers.ResourceHelper.GetLocalizedString("Title_FollowSettings");
				ifsFollowWebSettings.Description = Prirador.Helpers.ResourceHelper.GetLocalizedString("Descr_FollowFarmSettings");
				cbFollowWebSettings.Text = Prirador.Helpers.ResourceHelper.GetLocalizedString("AlwaysFollowFarmSettings");
			}
			else {
				ifsFollowWebSettings.Title = Prirador.Helpers.ResourceHelper.GetLocalizedString("Title_FollowSettings");
				ifsFollowWebSettings.Description = Prirador.Helpers.ResourceHelper.GetLocalizedString("Descr_FollowWebSettings");
				cbFollowWebSettings.Text = Prirador.Helpers.ResourceHelper.GetLocalizedString("AlwaysFollowWebSettings");
			}

			ifsFileSizeLimit.Title = Prirador.Helpers.ResourceHelper.GetLocalizedString("Title_FileSizeLimit");
			ifsFileSizeLimit.Description = Prirador.Helpers.ResourceHelper.GetLocalizedString("Descr_FileSizeLimit");
			ifcFileSizeLimit.LabelText = Prirador.Helpers.ResourceHelper.GetLocalizedString("Title_FileSizeLimit");

			ifsAllowLink.Title = Prirador.Helpers.ResourceHelper.GetLocalizedString("Title_AllowLinkSection");
			ifsAllowLink.Description = Prirador.Helpers.ResourceHelper.GetLocalizedString("Descr_AllowLink");
			cbAllowLink.Text = Prirador.Helpers.ResourceHelper.GetLocalizedString("Title_AllowLinkCheckBox");

			ifsCamlSettings.Title = Prirador.Helpers.ResourceHelper.GetLocalizedString("Title_CamlSettings");
			ifsCamlSettings.Description = Prirador.Helpers.ResourceHelper.GetLocalizedString("Descr_CamlSettings");
			cbCamlFilterEnable.Text = Prirador.Helpers.ResourceHelper.GetLocalizedString("Title_EnableCamlFilter");

			ifsFastSearchSettings.Title = Prirador.Helpers.ResourceHelper.GetLocalizedString("Title_FastSearch");
			ifsFastSearchSettings.Description = Prirador.Helpers.ResourceHelper.GetLocalizedString("Descr_FastSearch");
			cbFastSearchEnable.Text = Prirador.Helpers.ResourceHelper.GetLocalizedString("Title_EnableFastSearch");
			ifcFastSearchResultLenght.LabelText = Prirador.Helpers.ResourceHelper.GetLocalizedString("Title_FastSearchResultLenght");
			ifcFastSearchFieldsPicker.LabelText = Prirador.Helpers.ResourceHelper.GetLocalizedString("Title_FastSearchFieldsPicker");

			ifsTaxonomySettings.Title = Prirador.Helpers.ResourceHelper.GetLocalizedString("Title_TaxonomySettings");
			ifsTaxonomySettings.Description = Prirador.Helpers.ResourceHelper.GetLocalizedString("Descr_TaxonomySettings");
			cbTaxonomyEnable.Text = Prirador.Helpers.ResourceHelper.GetLocalizedString("Title_EnableTaxonomyFilter");

			ifsLimitView.Title = Prirador.Helpers.ResourceHelper.GetLocalizedString("Title_LimitViewSettings");
			ifsLimitView.Description = Prirador.Helpers.ResourceHelper.GetLocalizedString("Descr_LimitViewSettings");
			ifcLimitView.LabelText = Prirador.Helpers.ResourceHelper.GetLocalizedString("Title_LimitViewSettings");

			ifsDefaultFilter.Title = Prirador.Helpers.ResourceHelper.GetLocalizedString("Title_DefaultFilter");
			ifsDefaultFilter.Description = Prirador.Helpers.ResourceHelper.GetLocalizedString("Descr_DefaultFilter");
			ifcDefaultFilter.LabelText = Prirador.Helpers.ResourceHelper.GetLocalizedString("Title_DefaultFilter");

			btnSave.Text = Prirador.Helpers.ResourceHelper.GetLocalizedString("Button_Save");
			btnCancel.Text = Prirador.Helpers.ResourceHelper.GetLocalizedString("Button_Cancel");
		}

		/// <summary>
		/// On postbacks the controls keep their posted values instead of being reloaded.
		/// </summary>
		protected override void OnLoad(System.EventArgs e) {
			// The follow section is hidden in farm scope, and also when there is no list and
			// Helpers.cu.ayj returns null.
			if (IsFarm || (CurrentList == null && Prirador.SharePoint.FileDownloader.Helpers.cu.ayj() == null)) {
				ifsFollowWebSettings.Visible = false;
			}

			if (!IsPostBack) {
				SettingsListItem settings = Prirador.SharePoint.FileDownloader.Helpers.cu.aym(IsFarm, CurrentList);
				LoadDataFromSettings(settings);
			}
		}

		/// <summary>
		/// Copies the item into the controls, then shows or fills the list-only parts depending on
		/// whether a list was found.
		/// </summary>
		private void LoadDataFromSettings(SettingsListItem settings) {
			cbFollowWebSettings.Checked = settings.FollowWebSettings;
			tbxFileSizeLimit.Text = settings.MaxFilesSize.ToString();
			txbLimitView.Text = settings.LimitView.ToString();
			cbCamlFilterEnable.Checked = settings.IsEnableCamlFilter;
			cbFastSearchEnable.Checked = settings.IsEnableFastSearch;
			txbFastSearchResultLenght.Text = settings.FastSearchResultLenght.ToString();
			cbTaxonomyEnable.Checked = settings.IsEnableTaxonomy;
			cbAllowLink.Checked = settings.IsAllowHyperLink;

			// Reads the cached field, which OnInit has already filled through CurrentList.
			if (currentList == null) {
				ifcFastSearchFieldsPicker.Visible = false;
				ifsDefaultFilter.Visible = false;
			}
			else {
				FillDefaultFilter(settings);
				// Gives the picker the list first, then calls ഇ and then ആ with the saved field
				// selection, in that order.
				fieldsPicker.buh = currentList;
				fieldsPicker.ഇ();
				fieldsPicker.ആ(settings.FastSearchSelectedFields);
			}

			// The taxonomy section is shown only when AdvancedFilter.cp.auw returns true.
			if (!Prirador.SharePoint.AdvancedFilter.cp.auw()) {
				ifsTaxonomySettings.Visible = false;
			}
		}

		/// <summary>
		/// Adds four fixed entries, then one entry per view returned by Helpers.ൟ.അ, and selects
		/// the entry whose value matches the saved DefaultFilter.
		/// </summary>
		private void FillDefaultFilter(SettingsListItem settings) {
			// The first entry uses the text of Guid.Empty as its value.
			ddlDefaultFilter.Items.Add(new System.Web.UI.WebControls.ListItem(Prirador.Helpers.ResourceHelper.GetLocalizedString("Tree_View"), System.Guid.Empty.ToString()));
			ddlDefaultFilter.Items.Add(new System.Web.UI.WebControls.ListItem(Prirador.Helpers.ResourceHelper.GetLocalizedString("NameCamlOption"), "E7578EA4-96F8-47D4-A701-26DEF53541B8"));
			ddlDefaultFilter.Items.Add(new System.Web.UI.WebControls.ListItem(Prirador.Helpers.ResourceHelper.GetLocalizedString("NameFastSearchOption"), "9D1EA88D-112A-4D1C-B1A0-58C541410312"));
			ddlDefaultFilter.Items.Add(new System.Web.UI.WebControls.ListItem(Prirador.Helpers.ResourceHelper.GetLocalizedString("NameTaxonomyControlOption"), "F576FA0C-AB7C-4DA3-BF73-390257F6085E"));
			if (currentList != null) {
				// View entries use the view title as text and view.ID.ToString() as value, which
				// is lowercase, while the fixed entries above are uppercase.
				foreach (Microsoft.SharePoint.SPView view in Prirador.Helpers.ൟ.അ(currentList)) {
					ddlDefaultFilter.Items.Add(new System.Web.UI.WebControls.ListItem(view.Title, view.ID.ToString()));
				}
			}

			if (settings == null) {
				return;
			}

			// string.Equals is case-sensitive, so the saved value must match an entry's casing
			// exactly; when nothing matches, no entry is marked selected, and the list falls back
			// to showing its first entry.
			foreach (System.Web.UI.WebControls.ListItem item in ddlDefaultFilter.Items) {
				if (item.Value.Equals(settings.DefaultFilter)) {
					item.Selected = true;
					break;
				}
			}
		}

		/// <summary>
		/// Farm scope returns to the current web's URL, no list returns to the web's settings.aspx,
		/// and a list returns to listedit.aspx with the URL-encoded list GUID.
		/// </summary>
		private void GoToListSettings() {
			if (IsFarm) {
				Microsoft.SharePoint.Utilities.SPUtility.Redirect(Microsoft.SharePoint.SPContext.Current.Web.Url, Microsoft.SharePoint.Utilities.SPRedirectFlags.Default, System.Web.HttpContext.Current);
				return;
			}

			if (ListId == System.Guid.Empty) {
				Microsoft.SharePoint.Utilities.SPUtility.Redirect(Microsoft.SharePoint.SPContext.Current.Web.Url + "/_layouts/settings.aspx", Microsoft.SharePoint.Utilities.SPRedirectFlags.Default, System.Web.HttpContext.Current);
				return;
			}

			Microsoft.SharePoint.Utilities.SPUtility.Redirect(Microsoft.SharePoint.SPContext.Current.Web.Url + "/_layouts/listedit.aspx?List=" + System.Web.HttpUtility.UrlEncode(ListId.ToString()), Microsoft.SharePoint.Utilities.SPRedirectFlags.Default, System.Web.HttpContext.Current);
		}
	}
}
