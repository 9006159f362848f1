/*
 * Settings page for one list, chosen by the "List" query string value, that edits a
 * SettingsListItem stored through SettingsListManager. OnInit localizes the section texts and
 * wires the buttons. OnLoad runs the license check on every request, but fills the controls from
 * the stored settings only on the first request, so postbacks keep what the user typed. OK reads
 * the stored item again, overwrites its fields from the controls, saves it and redirects to the
 * list's settings page; Cancel only redirects. The taxonomy section and the taxonomy filter option
 * appear only when the web has taxonomy and the list has metadata fields. PreRender emits a script
 * block that maps control IDs to their client IDs for the page's scripts.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.SharePoint.FileCopyMove.Helpers;
using Constants = Prirador.SharePoint.FileCopyMove.Helpers.Constants;

namespace Prirador.SharePoint.FileCopyMove
{
    public class FileCopyMoveSettings : LayoutsPageBase
    {
        #region controls

        protected PlaceHolder phLicense;
        protected Button btnOk;
        protected Button btnCancel;
        protected CheckBox cbCrossSiteOperation;
        protected InputFormSection ifsCamlSettings;
        protected InputFormControl ifcCamlEnable;
        protected CheckBox cbCamlFilterEnable;
        protected InputFormSection ifsFastSearchSettings;
        protected InputFormControl ifcFastSearchEnable;
        protected CheckBox cbFastSearchEnable;
        protected InputFormControl ifcFastSearchResultLenght;
        protected TextBox txbFastSearchResultLenght;
        protected InputFormControl ifcFastSearchFieldsPicker;
        protected AdvancedFilter.Settings.FieldsPicker fieldsPicker;
        protected InputFormSection ifsTaxonomySettings;
        protected InputFormControl ifcTaxonomyEnable;
        protected CheckBox cbTaxonomyEnable;
        protected InputFormSection ifsLimitView;
        protected InputFormControl ifcLimitView;
        protected TextBox txbLimitView;
        protected InputFormSection ifsDefaultFilter;
        protected InputFormControl ifcDefaultFilter;
        protected DropDownList ddlDefaultFilter;

        #endregion

        #region property

        /// <summary>
        /// Looks the list up again on each access; an empty or malformed "List" value makes the
        /// Guid constructor throw.
        /// </summary>
        SPList SelectedList
        {
            get
            {
                return SPContext.Current.Web.Lists[new Guid(SelectedViewListGUID)];
            }
        }
        SPWeb SelectWeb
        {
            get
            {
                // Current web of the request; its Url is the base of the redirect target.
                return SPContext.Current.Web;

            }
        }
        Guid SelectedListGUID
        {
            get
            {
                // Returns the current site collection's ID.
                return SPContext.Current.Site.ID;
            }
        }
        string SelectedViewListGUID
        {
            get
            {
                // Returns the "List" query value as text, or an empty string when it is absent.
                if (Request.QueryString["List"] != null)
                {
                    return Request.QueryString["List"].ToString();
                }

                return string.Empty;
            }
        }
        #endregion

        #region methods

        void SetLocalizedTitleDescription()
        {
            // All label and section texts come from resources; this runs in OnInit, before view
            // state or postback data is applied.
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
        }

        void SetEvents()
        {
            // Handlers are attached in OnInit so they are in place before ASP.NET raises the
            // postback click events.
            btnOk.Click += btnOk_Click;
            btnCancel.Click += btnCancel_Click;
        }

        protected override void OnInit(EventArgs e)
        {
            SetLocalizedTitleDescription();
            SetEvents();
        }

        protected override void OnLoad(EventArgs e)
        {
            // A throwaway LicensePartBase carries this page, and withAdd true lets the check
            // insert its notice into phLicense on every request.
            LicensePartBase lpb = new LicensePartBase { Page = Page };
            LicensePartBase.CheckLicense(lpb, phLicense, true);

            // Loading only on the first request keeps postback values intact; otherwise stored
            // settings would overwrite the user's edits before btnOk_Click reads them.
            if (!IsPostBack)
            {
                //Get settings from "Settings" list
                SettingsListItem item = SettingsListManager.GetSettings(SelectedList);
                SetCurrentSettings(item);
            }
        }

        void SetCurrentSettings(SettingsListItem item)
        {
            cbCamlFilterEnable.Checked = item.IsEnableCamlFilter;
            cbFastSearchEnable.Checked = item.IsEnableFastSearch;
            txbFastSearchResultLenght.Text = item.FastSearchResultLenght.ToString();
            cbTaxonomyEnable.Checked = item.IsEnableTaxonomy;

            // The dropdown is built and its stored value is selected before the fields picker is
            // set up.
            BuildDefaultFilterDropDownList(item);
            // SourceList must be set before LoadSourceFields, and the fields must be loaded before
            // SetSelectedValues can mark the stored ones.
            fieldsPicker.SourceList = SelectedList;
            fieldsPicker.LoadSourceFields();
            fieldsPicker.SetSelectedValues(item.FastSearchSelectedFields);

            txbLimitView.Text = item.LimitView.ToString();
            cbCrossSiteOperation.Checked = item.AllowCrossSiteOperation;

            // The same two checks as in BuildDefaultFilterDropDownList, so the section is hidden
            // exactly when the taxonomy option is left out of the dropdown.
            if (!TaxonomyUtils.HasTaxonomy(Web.Url) ||
                !TaxonomyUtils.CheckExistingMetadataFields(Web.Url, SelectedList.ID))
            {
                ifsTaxonomySettings.Visible = false;
            }
        }

        /// <summary>
        /// Option order is the tree view (value Guid.Empty), the CAML builder, FAST search,
        /// taxonomy when it is available, then each visible view with its view ID as value. Since
        /// the SettingsListItem default for DefaultFilter is Guid.Empty as text, fresh settings
        /// select the tree view entry.
        /// </summary>
        void BuildDefaultFilterDropDownList(SettingsListItem item)
        {
            // Throws early with its own message when the list lookup yields null.
            if (SelectedList == null)
            {
                throw new NullReferenceException("List equals null");
            }

            ddlDefaultFilter.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Tree_View"), Guid.Empty.ToString()));
            ddlDefaultFilter.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Caml_Builder"), Constants.FeatureGuidB));
            ddlDefaultFilter.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Fast_Search"), Constants.FeatureGuidC));

            if (TaxonomyUtils.HasTaxonomy(Web.Url) &&
                TaxonomyUtils.CheckExistingMetadataFields(Web.Url, SelectedList.ID))
            {
                ddlDefaultFilter.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("TaxonomyPicker"), Constants.FeatureGuidD));
            }

            // adding list's views
            foreach (SPView view in WebHelper.GetVisibleViews(SelectedList))
            {
                ddlDefaultFilter.Items.Add(new ListItem(view.Title, view.ID.ToString()));
            }

            if (item != null)
            {
                // Selects the first option whose value equals the stored DefaultFilter; if none
                // matches, no option is marked and the dropdown shows its first item.
                foreach (ListItem li in ddlDefaultFilter.Items)
                {
                    if (li.Value.Equals(item.DefaultFilter))
                    {
                        li.Selected = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Registers jQuery, then the variable block, then settings.js, all as page-level scripts.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "jquery-1.10.2.min.js", this.Page.ResolveUrl("/_layouts/15/Prirador.SharePoint.FileCopyMove/Scripts/jquery-1.10.2.min.js"));
            ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "globalVariable", RegisterGlobalJSVariable(), true);
            ScriptManager.RegisterClientScriptInclude(this, this.GetType(), "settings.js", this.Page.ResolveUrl("/_layouts/15/Prirador.SharePoint.FileCopyMove/Scripts/settings.js"));
        }

        /// <summary>
        /// Writes one global per control, named by its server ID and holding its ClientID; for
        /// example, ID txbLimitView with ClientID ctl00_m_txbLimitView gives var txbLimitView =
        /// "ctl00_m_txbLimitView";. The fields picker adds its own script at that point.
        /// </summary>
        private string RegisterGlobalJSVariable()
        {
            StringBuilder str = new StringBuilder();
            str.Append(string.Format("var {0} = \"{1}\";", cbCamlFilterEnable.ID, cbCamlFilterEnable.ClientID));
            str.Append(string.Format("var {0} = \"{1}\";", cbFastSearchEnable.ID, cbFastSearchEnable.ClientID));
            str.Append(string.Format("var {0} = \"{1}\";", txbFastSearchResultLenght.ID, txbFastSearchResultLenght.ClientID));
            str.Append(string.Format("var {0} = \"{1}\";", cbTaxonomyEnable.ID, cbTaxonomyEnable.ClientID));
            str.Append(fieldsPicker.GetClientIdScript());
            
            str.Append(string.Format("var {0} = \"{1}\";", txbLimitView.ID, txbLimitView.ClientID));
            str.Append(string.Format("var {0} = \"{1}\";", ddlDefaultFilter.ID, ddlDefaultFilter.ClientID));

            return str.ToString();
        }

        void btnCancel_Click(object sender, EventArgs e)
        {
            RedirectToSourceList();
        }

        void btnOk_Click(object sender, EventArgs e)
        {
            // Save runs before the redirect, because SPUtility.Redirect ends the response.
            SaveSettings();
            RedirectToSourceList();
        }

        private void SaveSettings()
        {
            // The existing item is loaded first, and each of its fields is then set from this
            // form's controls.
            SettingsListItem item = SettingsListManager.GetSettings(SelectedList);
            
            item.IsEnableCamlFilter = cbCamlFilterEnable.Checked;
            item.IsEnableFastSearch = cbFastSearchEnable.Checked;
            int fastSearchResultLenght = 0;
            // A failed parse leaves 0 and a negative number is clamped to 0, so "abc" or "-5" is
            // stored as 0 and "75" as 75.
            int.TryParse(txbFastSearchResultLenght.Text, out fastSearchResultLenght);
            item.FastSearchResultLenght = fastSearchResultLenght >= 0 ? fastSearchResultLenght : 0;
            item.FastSearchSelectedFields = fieldsPicker.GetSelectedValues();
            int limitView = 0;
            // Same parse-and-clamp rule as the result length.
            int.TryParse(txbLimitView.Text, out limitView);
            item.LimitView = limitView >= 0 ? limitView : 0;
            item.IsEnableTaxonomy = cbTaxonomyEnable.Checked;
            // Stores the option's value, which is either Guid.Empty, one of the feature Guid
            // constants or a view ID, as listed in BuildDefaultFilterDropDownList.
            item.DefaultFilter = ddlDefaultFilter.SelectedValue;
            item.AllowCrossSiteOperation = cbCrossSiteOperation.Checked;

            //Save list item to "Settings" list
            SettingsListManager.SaveSettings(SelectedList, item);
        }
        private void RedirectToSourceList()
        {
            // Goes to the list settings page; the list Guid is URL-encoded into the List
            // parameter.
            SPUtility.Redirect(SelectWeb.Url + "/_layouts/15/listedit.aspx?List=" + HttpUtility.UrlEncode(SelectedList.ID.ToString()),
                SPRedirectFlags.Default, HttpContext.Current);
        }

        #endregion
    }
}
