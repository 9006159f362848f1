/*
 * Backs a settings page under _layouts that edits the per-list configuration read through
 * SettingsListHelper. On first load it copies the stored settings into checkboxes, text boxes, a
 * fields picker and a default-filter dropdown. On Save it reads them back, clamps the numbers and
 * saves them. The list comes from the listId query value and is cached in _targetList after the
 * first lookup through TargetList. OnInit sets the localized texts and wires the buttons, OnLoad
 * fills the controls, and OnPreRender emits client IDs for the scripts. Both buttons end by
 * redirecting to the web root, the site settings page or the list's settings page, depending on
 * the query string.
 */
using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Prirador.SharePoint.FileDeleter.AdvancedFilter;
using Prirador.SharePoint.FileDeleter.AdvancedFilter.Settings;
using Prirador.SharePoint.FileDeleter.Helpers;
using System.Web.UI;
using System.Web;
using System.Text;
using System.Configuration;

namespace Prirador.SharePoint.FileDeleter
{
    public class FileDeleterSettings : LayoutsPageBase
    {
        protected InputFormSection ifsCamlSettings;
        protected InputFormControl ifcCamlEnable;
        protected CheckBox cbCamlFilterEnable;
        protected InputFormSection ifsFastSearchSettings;
        protected InputFormControl ifcFastSearchEnable;
        protected CheckBox cbFastSearchEnable;
        protected InputFormControl ifcFastSearchResultLenght;
        protected TextBox txbFastSearchResultLenght;
        protected InputFormControl ifcFastSearchFieldsPicker;
        protected FieldsPicker fieldsPicker;
        protected InputFormSection ifsTaxonomySettings;
        protected InputFormControl ifcTaxonomyEnable;
        protected CheckBox cbTaxonomyEnable;
        protected InputFormSection ifsLimitView;
        protected InputFormControl ifcLimitView;
        protected TextBox txbLimitView;
        protected InputFormSection ifsDefaultFilter;
        protected InputFormControl ifcDefaultFilter;
        protected DropDownList ddlDefaultFilter;
        protected Button btnSave;
        protected Button btnCancel;

        /// <summary>
        /// _targetList
        /// </summary>
        private SPList _targetList;

        /// <summary>
        /// TargetList
        /// </summary>
        private SPList TargetList
        {
            get
            {
                // Looks up the list once per request, and only when listId is present; without it
                // the property stays null. SettingsToPage reads _targetList directly, so it relies
                // on OnLoad having gone through this getter first.
                if (_targetList == null && ListId != Guid.Empty)
                {
                    var web = SPContext.Current.Web;
                    _targetList = web.Lists[ListId];
                }
                return _targetList;
            }
        }

        #region Url parameters

        /// <summary>
        /// ListId
        /// </summary>
        protected Guid ListId
        {
            get
            {
                // Read from the request on every access, with no caching. A non-empty value that
                // is not a GUID makes the Guid constructor throw a FormatException.
                string listIdString = this.Request["listId"];
                if (string.IsNullOrEmpty(listIdString))
                {
                    return Guid.Empty;
                }
                return new Guid(listIdString);
            }
        }

        /// <summary>
        /// IsFarm
        /// </summary>
        protected bool IsFarm
        {
            get
            {
                string isFarmString = this.Request["isFarm"];
                // Only presence counts: any non-empty value, "false" or "0" included, yields true.
                if (string.IsNullOrEmpty(isFarmString))
                {
                    return false;
                }
                return true;
            }
        }

        #endregion

        /// <summary>
        /// On init
        /// </summary>
        /// <param name="e"></param>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // Runs on every request, postbacks included, so the captions are set anew each time.
            Localization();

            // Handlers are attached during init so that a postback's Click event finds them during
            // event processing.
            Event();
        }

        /// <summary>
        /// On PreRender
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            // Registered at prerender, when the controls already have their final ClientIDs.
            InitJavaScript();
        }

        /// <summary>
        /// Init JavaScript
        /// </summary>
        private void InitJavaScript()
        {
            // Add JavaScript
            ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "jquery-1.10.2.min.js",
                "/_layouts/15/Prirador.SharePoint.FileDeleter/Scripts/jquery-1.10.2.min.js");
            // Registered between jQuery and settings.js. The variables it declares map each
            // control's server ID to its rendered ClientID, which carries naming-container
            // prefixes.
            ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "globalVariable", GenerateGlobalClientIDForJavaScript(), true);
            ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "settings.js",
                "/_layouts/15/Prirador.SharePoint.FileDeleter/Scripts/settings.js");
        }

        /// <summary>
        /// GenerateGlobalClientIDForJavaScript
        /// </summary>
        /// <returns></returns>
        private string GenerateGlobalClientIDForJavaScript()
        {
            var jsStringBuilder = new StringBuilder();
            // Each line emits a global such as var cbCamlFilterEnable = "<ClientID>";. The
            // variable name is the server-side ID, so renaming a control ID in the markup also
            // renames the script variable.
            jsStringBuilder.Append(string.Format("var {0} = \"{1}\";", this.cbCamlFilterEnable.ID, this.cbCamlFilterEnable.ClientID));
            jsStringBuilder.Append(string.Format("var {0} = \"{1}\";", this.cbFastSearchEnable.ID, this.cbFastSearchEnable.ClientID));
            jsStringBuilder.Append(string.Format("var {0} = \"{1}\";", this.txbFastSearchResultLenght.ID, this.txbFastSearchResultLenght.ClientID));
            jsStringBuilder.Append(string.Format("var {0} = \"{1}\";", this.cbTaxonomyEnable.ID, this.cbTaxonomyEnable.ClientID));
            // The fields picker supplies its own declaration script, which is appended among the
            // other variables.
            jsStringBuilder.Append(this.fieldsPicker.GetClientIdScript());
            jsStringBuilder.Append(string.Format("var {0} = \"{1}\";", this.txbLimitView.ID, this.txbLimitView.ClientID));
            jsStringBuilder.Append(string.Format("var {0} = \"{1}\";", this.ddlDefaultFilter.ID, this.ddlDefaultFilter.ClientID));
            return jsStringBuilder.ToString();
        }

        /// <summary>
        /// Event
        /// </summary>
        private void Event()
        {
            this.btnSave.Click += this.btnSave_Click;
            // Cancel saves nothing and only redirects.
            this.btnCancel.Click += this.btnCancle_Click;
        }

        /// <summary>
        /// btnCancle_Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCancle_Click(object sender, EventArgs e)
        {
            RedirectToList();
        }

        /// <summary>
        /// btnSave_Click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSave_Click(object sender, EventArgs e)
        {
            // Saves first, then leaves the page the same way Cancel does.
            SettingsToListItem();
            RedirectToList();
        }

        /// <summary>
        /// Settings to list item
        /// </summary>
        private void SettingsToListItem()
        {
            // Loads the stored settings object and overwrites only the fields this form edits, so
            // properties the form does not show keep their loaded values when saved.
            var configObject = SettingsListHelper.GetSettings(this.TargetList);
            configObject.IsEnableCamlFilter = this.cbCamlFilterEnable.Checked;
            configObject.IsEnableFastSearch = this.cbFastSearchEnable.Checked;
            int fastSearchResultLenght = 0;
            // TryParse leaves 0 on empty, non-numeric or out-of-range input, and the next line
            // turns negatives into 0. So "abc", "" and "-5" all store 0, while "20" stores 20.
            int.TryParse(this.txbFastSearchResultLenght.Text, out fastSearchResultLenght);
            configObject.FastSearchResultLenght = fastSearchResultLenght >= 0 ? fastSearchResultLenght : 0;
            // The selected fields come straight from the picker, whose selection was set from the
            // stored settings on first load.
            configObject.FastSearchSelectedFields = this.fieldsPicker.GetSelectedValues();
            int limitViewSettings = 0;
            // Same rule as the result length: "15" stores 15, while "x", "-1" or a value too large
            // for int store 0.
            int.TryParse(this.txbLimitView.Text, out limitViewSettings);
            configObject.LimitView = limitViewSettings >= 0 ? limitViewSettings : 0;
            configObject.IsEnableTaxonomy = this.cbTaxonomyEnable.Checked;
            // Stores the value of the selected option: the GUID string of one of the four fixed
            // filters or of a list view.
            configObject.DefaultFilter = this.ddlDefaultFilter.SelectedValue;

            // Saved against the list resolved through TargetList, the same list the settings were
            // loaded from.
            SettingsListHelper.SaveSettings(TargetList, configObject);
        }

        /// <summary>
        /// This method set all text of controls
        /// </summary>
        private void Localization()
        {
            #region CAML Settings

            // Every caption below is fetched by resource key through ResourceHelper.
            this.ifsCamlSettings.Title = ResourceHelper.GetLocalizedString("Title_CamlSettings");
            this.ifsCamlSettings.Description = ResourceHelper.GetLocalizedString("Descr_CamlSettings");

            this.cbCamlFilterEnable.Text = ResourceHelper.GetLocalizedString("Title_EnableCamlFilter");

            #endregion

            #region Fast Search Setting

            this.ifsFastSearchSettings.Title = ResourceHelper.GetLocalizedString("Title_FastSearch");
            this.ifsFastSearchSettings.Description = ResourceHelper.GetLocalizedString("Descr_FastSearch");
            this.cbFastSearchEnable.Text = ResourceHelper.GetLocalizedString("Title_EnableFastSearch");
            this.ifcFastSearchResultLenght.LabelText = ResourceHelper.GetLocalizedString("Title_FastSearchResultLenght");
            this.ifcFastSearchFieldsPicker.LabelText = ResourceHelper.GetLocalizedString("Title_FastSearchFieldsPicker");

            #endregion

            #region Taxonomy Settings

            this.ifsTaxonomySettings.Title = ResourceHelper.GetLocalizedString("Title_TaxonomySettings");
            this.ifsTaxonomySettings.Description = ResourceHelper.GetLocalizedString("Descr_TaxonomySettings");

            this.cbTaxonomyEnable.Text = ResourceHelper.GetLocalizedString("Title_EnableTaxonomyFilter");

            #endregion

            #region Limit View Settings

            this.ifsLimitView.Title = ResourceHelper.GetLocalizedString("Title_LimitViewSettings");
            this.ifsLimitView.Description = ResourceHelper.GetLocalizedString("Descr_LimitViewSettings");
            // Reuses the section's title key as the field label; the Default Filter section does
            // the same.
            this.ifcLimitView.LabelText = ResourceHelper.GetLocalizedString("Title_LimitViewSettings");

            #endregion

            #region Default Filter Settings

            this.ifsDefaultFilter.Title = ResourceHelper.GetLocalizedString("Title_DefaultFilter");
            this.ifsDefaultFilter.Description = ResourceHelper.GetLocalizedString("Descr_DefaultFilter");
            this.ifcDefaultFilter.LabelText = ResourceHelper.GetLocalizedString("Title_DefaultFilter");

            #endregion

            #region Bottom Button

            this.btnSave.Text = ResourceHelper.GetLocalizedString("Button_Save");
            this.btnCancel.Text = ResourceHelper.GetLocalizedString("Button_Cancel");

            #endregion
        }

        /// <summary>
        /// On load
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            // Controls are filled only on the first GET. On postbacks the posted values and view
            // state supply them, so Save reads what the user entered rather than the stored
            // values.
            if (!Page.IsPostBack)
            {
                var configObject = SettingsListHelper.GetSettings(this.TargetList);
                SettingsToPage(configObject);
            }
        }

        /// <summary>
        /// Settings to page
        /// </summary>
        /// <param name="settingItem">Settings item</param>
        private void SettingsToPage(SettingsListItem settingItem)
        {
            // Numbers are shown with ToString, so a stored 0 appears as "0" rather than as an
            // empty box.
            this.txbLimitView.Text = settingItem.LimitView.ToString();
            this.cbCamlFilterEnable.Checked = settingItem.IsEnableCamlFilter;
            this.cbFastSearchEnable.Checked = settingItem.IsEnableFastSearch;
            this.txbFastSearchResultLenght.Text = settingItem.FastSearchResultLenght.ToString();
            this.cbTaxonomyEnable.Checked = settingItem.IsEnableTaxonomy;

            // Fill default filter dropdown options
            SettingsDefaultFilter(settingItem);

            #region Fast search fields picker

            // Uses the cached _targetList, which was filled when OnLoad read TargetList. The
            // stored selection is applied only after the fields have been loaded.
            fieldsPicker.SourceList = _targetList;
            fieldsPicker.LoadFields();

            fieldsPicker.SetSelectedValues(settingItem.FastSearchSelectedFields);

            #endregion

            // Hides the whole taxonomy section when TaxonomyControlHelper reports that the
            // required products are missing.
            if (!TaxonomyControlHelper.HasRequiredProducts())
            {
                this.ifsTaxonomySettings.Visible = false;
            }
        }

        /// <summary>
        /// Settings Default Filter
        /// </summary>
        /// <param name="settingItem">Settings item</param>
        private void SettingsDefaultFilter(SettingsListItem settingItem)
        {
            // Build tree view item
            this.ddlDefaultFilter.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Tree_View"), Guid.Empty.ToString()));
            // These are the fixed options: the tree view's value is the empty GUID, and the three
            // filters use fixed GUID strings. These values are what DefaultFilter stores.
            this.ddlDefaultFilter.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Caml_Builder"), "E7578EA4-96F8-47D4-A701-26DEF53541B8"));
            this.ddlDefaultFilter.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Fast_Search"), "9D1EA88D-112A-4D1C-B1A0-58C541410312"));
            this.ddlDefaultFilter.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("TaxonomyPicker"), "F576FA0C-AB7C-4DA3-BF73-390257F6085E"));

            // Build view item
            if (this._targetList != null)
            {
                // Each visible view follows the fixed entries, with its ID GUID as the value.
                // Without a list, only the four fixed entries appear.
                var views = WebHelper.GetVisibleViews(this._targetList);
                foreach (SPView view in views)
                {
                    this.ddlDefaultFilter.Items.Add(new ListItem(view.Title, view.ID.ToString()));
                }
            }

            // Without settings, the options stay filled and nothing is marked selected, so the
            // first option, the tree view, shows.
            if (settingItem == null)
            {
                return;
            }

            foreach (ListItem item in this.ddlDefaultFilter.Items)
            {
                // This is a case-sensitive string comparison, so the stored value must match the
                // option value exactly; values saved from SelectedValue of these same options do.
                // If no option matches, for example after a view is deleted, nothing is
                // preselected and the first option shows.
                if (item.Value.Equals(settingItem.DefaultFilter))
                {
                    item.Selected = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Redirect to List
        /// </summary>
        private void RedirectToList()
        {
            // Farm mode returns to the current web's URL.
            if (this.IsFarm)
            {
                SPUtility.Redirect(SPContext.Current.Web.Url, SPRedirectFlags.Default, HttpContext.Current);
            }
            else
            {
                if (this.ListId == Guid.Empty)
                {
                    // With no list in the query string, the user returns to the site settings
                    // page.
                    SPUtility.Redirect(SPContext.Current.Web.Url + "/_layouts/15/settings.aspx", SPRedirectFlags.Default, HttpContext.Current);
                    return;
                }
                // The list GUID is URL-encoded into listedit.aspx?List=, which is the list's own
                // settings page.
                SPUtility.Redirect(SPContext.Current.Web.Url + "/_layouts/15/listedit.aspx?List="
                    + HttpUtility.UrlEncode(this.ListId.ToString()), SPRedirectFlags.Default, HttpContext.Current);
            }
        }
    }
}
