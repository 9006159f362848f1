/*
 * Serves a settings form for one list, identified by the listId request value, that switches the
 * CAML, fast-search and taxonomy filters on or off and sets result limits and a default filter.
 * OnInit sets the localized texts and wires the buttons, and on first load OnLoad checks the
 * license and fills the form from the list's stored ConfigItem. On save, the stored config is read
 * again, the form values are copied onto it, it is serialized back, and the user is sent to the
 * list settings page. Cancel makes the same redirect without saving.
 */
using System;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Prirador.SharePoint.BulkCheckIn.AdvancedFilter;
using Prirador.SharePoint.BulkCheckIn.Configuration;
using Prirador.Helpers;
using System.Web.UI.WebControls;
using Prirador.SharePoint.BulkCheckIn.Helpers;
using Prirador.SharePoint.BulkCheckIn.helpers;

namespace Prirador.SharePoint.BulkCheckIn
{
    public class BulkCheckInConfigPage : LicensePageBase
    {

        /// <summary>
        /// Control groups are bound from the page markup by field name; each InputFormSection below
        /// is titled in SetControlsText and read or filled in Save and FillFormFromConfig.
        /// </summary>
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

        protected PlaceHolder phlLicense;
        protected System.Web.UI.WebControls.PlaceHolder phlContent;

        private SPList _list;
        /// <summary>
        /// Lazily loads the list from the current web and caches it for the rest of the request;
        /// stays null when no listId was given, so callers must check for null.
        /// </summary>
        private SPList List
        {
            get
            {
                if (_list == null && ListId != Guid.Empty)
                {
                    SPWeb web = SPContext.Current.Web;
                    _list = web.Lists[ListId];
                }
                return _list;
            }
        }

        /// <summary>
        /// Re-reads the request on every access; a missing or empty listId gives Guid.Empty, while
        /// text that is not a GUID makes the Guid constructor throw a FormatException.
        /// </summary>
        protected Guid ListId
        {
            get
            {
                string id = Request["listId"];
                if (String.IsNullOrEmpty(id))
                {
                    return Guid.Empty;
                }
                return new Guid(id);
            }
        }

        /// <summary>
        /// Handlers are attached on every request, postbacks included, because ASP.NET raises the
        /// click only if the handler is present before event handling runs.
        /// </summary>
        private void AttachEventHandlers()
        {
            btnSave.Click += BtnSave_Click;
            btnCancel.Click += BtnCancel_Click;

        }

        /// <summary>
        /// Resource keys are resolved on every request, because these texts are assigned in code
        /// and not kept from the first load.
        /// </summary>
        private void SetControlsText()
        {
            ifsCamlSettings.Title = ResourceHelper.GetLocalizedString("Title_CamlSettings");
            ifsCamlSettings.Description = ResourceHelper.GetLocalizedString("Descr_CamlSettings");
            cbCamlFilterEnable.Text = ResourceHelper.GetLocalizedString("Title_EnableCamlFilter");

            ifsFastSearchSettings.Title = ResourceHelper.GetLocalizedString("Title_FastSearch");
            ifsFastSearchSettings.Description = ResourceHelper.GetLocalizedString("Descr_FastSearch");
            cbFastSearchEnable.Text = ResourceHelper.GetLocalizedString("Title_EnableFastSearch");
            ifcFastSearchResultLenght.LabelText = ResourceHelper.GetLocalizedString("Title_FastSearchResultLenght");
            ifcFastSearchFieldsPicker.LabelText = ResourceHelper.GetLocalizedString("Title_FastSearchFieldsPicker");

            ifsTaxonomySettings.Title = ResourceHelper.GetLocalizedString("Title_TaxonomySettings");
            ifsTaxonomySettings.Description = ResourceHelper.GetLocalizedString("Descr_TaxonomySettings");
            cbTaxonomyEnable.Text = ResourceHelper.GetLocalizedString("Title_EnableTaxonomyFilter");

            ifsLimitView.Title = ResourceHelper.GetLocalizedString("Title_LimitViewSettings");
            ifsLimitView.Description = ResourceHelper.GetLocalizedString("Descr_LimitViewSettings");
            ifcLimitView.LabelText = ResourceHelper.GetLocalizedString("Title_LimitViewSettings");

            ifsDefaultFilter.Title = ResourceHelper.GetLocalizedString("Title_DefaultFilter");
            ifsDefaultFilter.Description = ResourceHelper.GetLocalizedString("Descr_DefaultFilter");
            ifcDefaultFilter.LabelText = ResourceHelper.GetLocalizedString("Title_DefaultFilter");                
            btnSave.Text = ResourceHelper.GetLocalizedString("Button_Save");
            btnCancel.Text = ResourceHelper.GetLocalizedString("Button_Cancel");

        }

        protected override void OnInit(EventArgs e)
        {
            // Texts and handlers come after the base init, so both are in place before load and
            // postback events run.
            base.OnInit(e);            
            SetControlsText();
            AttachEventHandlers();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The license check and the form fill run only on the first request; on a postback the
            // controls keep the values the user posted, and a refill here would overwrite them
            // before Save reads them.
            if (this.IsPostBack == false)
            {
                bool isLicensed = CheckLicense(phlLicense);
                if (!isLicensed)
                {
                    // Hiding the content keeps the form from rendering, and returning skips
                    // loading the config.
                    phlContent.Visible = false;
                    return;
                }

                ConfigManager configManager = new ConfigManager(ListId.ToString(), SPContext.Current.Site);
                ConfigItem config = configManager.GetConfig();
                FillFormFromConfig(config);
            }
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            AfterSave();
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            Save();
            AfterSave();
        }

        private void Save()
        {
            // The stored config is loaded first and then changed, so settings that this form does
            // not show keep their stored values when it is serialized back.
            ConfigManager configManager = new ConfigManager(ListId.ToString(), SPContext.Current.Site);
            ConfigItem config = configManager.GetConfig();

            config.IsEnableCamlFilter = cbCamlFilterEnable.Checked;
            config.IsEnableFastSearch = cbFastSearchEnable.Checked;
            int fscount = 0;
            // A failed TryParse leaves 0, and negatives are clamped to 0: "abc" gives 0, "-5"
            // gives 0, "25" stays 25.
            int.TryParse(txbFastSearchResultLenght.Text, out fscount);
            config.FastSearchResultLenght = fscount >= 0 ? fscount : 0;
            config.FastSearchSelectedFields = fieldsPicker.GetSelectedFields();
            int limitview = 0;
            int.TryParse(txbLimitView.Text, out limitview);
            config.LimitView = limitview >= 0 ? limitview : 0;
            config.IsEnableTaxonomy = cbTaxonomyEnable.Checked;            
            // SelectedValue is the identifier string of the chosen option, which
            // AddDefaultFilterOptions later matches against this stored value.
            config.DefaultFilter = ddlDefaultFilter.SelectedValue;

            configManager.SaveConfig(config.Serialize());
        }

        private void FillFormFromConfig(ConfigItem config)
        {
            txbLimitView.Text = config.LimitView.ToString();
            cbCamlFilterEnable.Checked = config.IsEnableCamlFilter;
            cbFastSearchEnable.Checked = config.IsEnableFastSearch;
            txbFastSearchResultLenght.Text = config.FastSearchResultLenght.ToString();
            cbTaxonomyEnable.Checked = config.IsEnableTaxonomy;
            AddDefaultFilterOptions(config);
            // The list must be set before the picker loads its fields, and the fields must be
            // loaded before the saved selection is applied to them.
            fieldsPicker.List = List;
            fieldsPicker.SetListFieldsFromLibrariesWorkflowList();
            fieldsPicker.SetSelectedFields(config.FastSearchSelectedFields);
            // The taxonomy section is hidden when the helper reports no taxonomy filter, but its
            // checkbox still exists, so Save still writes its value.
            if (!TaxonomyFilterHelper.HasTaxonomyFilter())
            {
                this.ifsTaxonomySettings.Visible = false;
            }

        }

        private void AddDefaultFilterOptions(ConfigItem config)
        {
            // The first four options are the built-in filters, each with a fixed identifier string
            // as its value; the user's personal views of the list follow, with their view IDs as
            // values.
            this.ddlDefaultFilter.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Tree_View"), Guid.Empty.ToString()));
            this.ddlDefaultFilter.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Caml_Builder"), "E7578EA4-96F8-47D4-A701-26DEF53541B8"));
            this.ddlDefaultFilter.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Fast_Search"), "9D1EA88D-112A-4D1C-B1A0-58C541410312"));
            this.ddlDefaultFilter.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("TaxonomyPicker"), "F576FA0C-AB7C-4DA3-BF73-390257F6085E"));
            // Without a list, only the four built-in options are offered.
            if (List != null)
            {
                foreach (SPView view in ListHelper.GetUserPersonalViews(List))
                {
                    this.ddlDefaultFilter.Items.Add(new ListItem(view.Title, view.ID.ToString()));
                }
            }
            if (config == null)
            {
                return;
            }
            foreach (ListItem itm in this.ddlDefaultFilter.Items)
            {
                // The string Equals is ordinal and case-sensitive, so the stored value must match
                // an option exactly; only the first match is selected, and with no match the
                // dropdown shows its first option.
                if (itm.Value.Equals(config.DefaultFilter))
                {
                    itm.Selected = true;
                    break;
                }
            }
        }

        private void AfterSave()
        {
            // The list ID is URL-encoded into the query string of the list settings page;
            // Guid.Empty is sent as well when listId was missing.
            Microsoft.SharePoint.Utilities.SPUtility.Redirect(SPContext.Current.Web.Url + "/_layouts/15/listedit.aspx?List=" + HttpUtility.UrlEncode(ListId.ToString()), SPRedirectFlags.Default, HttpContext.Current);
        }
    }
}
