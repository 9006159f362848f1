/*
 * Backs a SharePoint layouts page that edits the bulk-edit settings of the list in the current
 * context. OnInit fills every caption from localized resources and wires the two buttons. OnLoad
 * checks the license and, if it fails, empties the content area and stops. Otherwise, on the first
 * request, it loads the stored SettingsListItem for the current site and list and binds every
 * control from it. On postback, OK runs SaveSettings, which builds a fresh SettingsListItem from
 * the controls and stores it; both buttons then redirect to the list settings page. OnPreRender
 * adds the styles, jQuery, a block of client-ID variables and the settings script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.SharePoint.BulkEdit.AdvancedFilter;
using Prirador.SharePoint.BulkEdit.AdvancedFilter.Settings;
using Prirador.Helpers;

namespace Prirador.SharePoint.BulkEdit
{
    public class BulkEditSettings : UnsecuredLayoutsPageBase
    {
        /// <summary>
        /// Controls declared on the page; ASP.NET assigns these protected fields by matching
        /// control ID, so renaming a field needs the same ID change on the page.
        /// </summary>
        protected Button btnOK;
        protected Button btnCancel;
        protected FieldsListView vflv;
        protected Label lblFieldDescr;
        protected Label lblViewDescr;
        protected Label lblView;
        protected Label lblWorkflow;
        protected Label lblWorkflowDescr;
        protected Label lblDefaultField;
        protected DropDownList ddlView;
        protected DropDownList ddlField;
        protected CheckBox cbTreeChecked;
        protected CheckBox cbStartWorkflow;
        protected PlaceHolder phLicense;
        protected PlaceHolder phContents;
        protected Label lblChangeCTDescr;
        protected Label lblChangeCT;
        protected CheckBox cbChangeCT;
        protected Label lblLongOperDescr;
        protected Label lblLongOperTrailing;
        protected TextBox txbLongOperTrailing;
        protected Label lblLongOperLeading;
        protected TextBox txbLongOperLeading;

        /// <summary>
        /// Each feature has a section, a control row and its input. The IDs of the checkboxes and
        /// text boxes in these groups also become JavaScript variable names in
        /// GenerateGlobalJsVariables.
        /// </summary>
        protected InputFormSection ifsCamlSettings;
        protected InputFormControl ifcCamlEnable;
        protected CheckBox cbCamlFilterEnable;

        protected InputFormSection ifsFastSearchSettings;
        protected InputFormControl ifcFastSearchEnable;
        protected CheckBox cbFastSearchEnable;

        /// <summary>
        /// Its text is parsed as an int on save; non-numeric text leaves the default of 50 in the
        /// saved item.
        /// </summary>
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

        /// <summary>
        /// Read from SPContext on every access rather than cached, so each use reflects the list,
        /// web and site of the current request.
        /// </summary>
        private SPList CurrentList
        {
            get { return SPContext.Current.List; }
        }

        private SPWeb CurrentWeb
        {
            get { return SPContext.Current.Web; }
        }

        private Guid CurrentSiteId
        {
            get { return SPContext.Current.Site.ID; }
        }

        /// <summary>
        /// Runs in OnInit, before ASP.NET loads postback data. So the localized default texts
        /// placed in the two long-operation text boxes are replaced by the posted values on
        /// postback, and by the stored values in OnLoad on the first request.
        /// </summary>
        private void InitializeComponentTranslation()
        {
            lblFieldDescr.Text = ResourceHelper.GetLocalizedString("BulkEditSettings_lblFieldsDescr");
            lblViewDescr.Text = ResourceHelper.GetLocalizedString("BulkEditSettings_lblViewDescr");
            lblView.Text = ResourceHelper.GetLocalizedString("View") + ":";
            lblWorkflow.Text = ResourceHelper.GetLocalizedString("BulkEditSettings_lblWorkflow");
            lblDefaultField.Text = ResourceHelper.GetLocalizedString("BulkEditSettings_DisplayField") + ":";
            lblWorkflowDescr.Text = ResourceHelper.GetLocalizedString("BulkEditSettings_lblWorkflowDescr");
            cbStartWorkflow.Text = ResourceHelper.GetLocalizedString("BulkEditSettings_AutoStartWorkflow");
            btnOK.Text = ResourceHelper.GetLocalizedString("OK");
            btnCancel.Text = ResourceHelper.GetLocalizedString("Button_Cancel");
            cbTreeChecked.Text = ResourceHelper.GetLocalizedString("TreeViewChecked");
            lblChangeCTDescr.Text = ResourceHelper.GetLocalizedString("BulkEditSetting_lblChangeCTDescr");
            cbChangeCT.Text = ResourceHelper.GetLocalizedString("BulkEditSetting_cbChangeCT");
            lblLongOperDescr.Text = ResourceHelper.GetLocalizedString("BulkEditSetting_lblLongOperDescr");
            lblLongOperTrailing.Text = ResourceHelper.GetLocalizedString("BulkEditSetting_lblLongOperTrailing");
            txbLongOperTrailing.Text = ResourceHelper.GetLocalizedString("BulkEditSetting_txbLongOperTrailing");
            lblLongOperLeading.Text = ResourceHelper.GetLocalizedString("BulkEditSetting_lblLongOperLeading");
            txbLongOperLeading.Text = ResourceHelper.GetLocalizedString("BulkEditSetting_txbLongOperLeading");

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
        }

        private void InitializeComponentEvents()
        {
            btnOK.Click += btnOK_Click;
            btnCancel.Click += btnCancel_Click;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Redirect();
        }

        /// <summary>
        /// Click events are raised after OnLoad. Because OnLoad binds only on the first request,
        /// the controls still hold the user's input when SaveSettings reads them here.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            SaveSettings();
            Redirect();
        }

        /// <summary>
        /// Builds a new SettingsListItem rather than changing the loaded one, so any value not set
        /// below keeps its constructor default. The field view's selection is round-tripped through
        /// its serialized form to obtain a List&lt;Field&gt;.
        /// </summary>
        internal void SaveSettings()
        {
            var item = new SettingsListItem();

            item.Title = CurrentList.Title;
            item.WebId = CurrentWeb.ID.ToString();
            item.ListId = CurrentList.ID.ToString();
            item.MenuActive = true;
            item.SelectedFields = SettingsListManager.DeserializeFields(vflv.SerializeFields());
            item.ListViewId = ddlView.SelectedValue;

            if (ddlField.SelectedValue != null)
            {
                // The display field is stored with both its id and its current title, taken from
                // the list field whose GUID is the selected dropdown value.
                SPField displayField = CurrentList.Fields[new Guid(ddlField.SelectedValue)];
                item.DisplayField = new Field() { Id = displayField.Id, DisplayName = displayField.Title };
            }

            item.TreeViewCheckBoxState = cbTreeChecked.Checked;
            item.WFAutoStartEnabled = cbStartWorkflow.Checked;
            item.ChangeCTEnabled = cbChangeCT.Checked;
            item.LongOperLeadingHtml = txbLongOperLeading.Text;
            item.LongOperTrailingHtml = txbLongOperTrailing.Text;

            // A failed parse leaves the constructor default. For example, the text "abc" saves 50
            // here, and an empty limit box below saves 100.
            int resultLenght = 0;
            if (int.TryParse(txbFastSearchResultLenght.Text, out resultLenght))
                item.FastSearchResultLenght = resultLenght;
            item.FastSearchSelectedFields = fieldsPicker.GetSelectedFieldsValue();
            item.IsEnableCamlFilter = cbCamlFilterEnable.Checked;
            item.IsEnableFastSearch = cbFastSearchEnable.Checked;
            item.IsEnableTaxonomy = cbTaxonomyEnable.Checked;

            int limitView = 0;
            if (int.TryParse(txbLimitView.Text, out limitView))
                item.LimitView = limitView;
            
            // Persists the item under the current site id; OnLoad loads it back with the same site
            // id and the list id.
            SettingsListManager.SaveSettingsItem(CurrentSiteId, item);
        }

        /// <summary>
        /// Both buttons end here. The list id is URL-encoded into the address of the list settings
        /// page under /_layouts/15.
        /// </summary>
        private void Redirect()
        {
            SPUtility.Redirect(
              CurrentWeb.Url + "/_layouts/15/listedit.aspx?List=" + HttpUtility.UrlEncode(CurrentList.ID.ToString()),
              SPRedirectFlags.Default, HttpContext.Current);
        }


        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            InitializeComponentTranslation();
            InitializeComponentEvents();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // The license check gets phLicense for its output. On failure the whole content
            // placeholder is cleared and nothing is loaded or bound.
            bool checkLicense = LicensePartBase.CheckLicense(phLicense);

            if (!checkLicense)
            {
                this.phContents.Controls.Clear();
                return;
            }

            // Binding only on the first request keeps the user's edits on postback; rebinding here
            // would overwrite them before btnOK_Click reads the controls.
            if (!IsPostBack)
            {
                // Hides the taxonomy section when the taxonomy product is not installed;
                // BindListView applies the same check to the taxonomy view entry.
                if (!TaxonomyControlHelper.IsProductInstalled())
                {
                    ifsTaxonomySettings.Visible = false;
                }

                SettingsListItem item = SettingsListManager.LoadSettings(CurrentSiteId, CurrentList.ID);

                // SourceList must be set before PopulateSourceFields, and the source fields must
                // exist before SetSelectedFields further down marks the stored selection.
                fieldsPicker.SourceList = CurrentList;
                fieldsPicker.PopulateSourceFields();

                BindFields(item);
                BindListView(item);
                BindDefaultField(item);

                cbTreeChecked.Checked = item.TreeViewCheckBoxState;
                cbStartWorkflow.Checked = item.WFAutoStartEnabled;
                cbChangeCT.Checked = item.ChangeCTEnabled;
                // Null stored texts keep the localized defaults set in OnInit.
                if (item.LongOperLeadingHtml != null)
                    txbLongOperLeading.Text = item.LongOperLeadingHtml;
                if (item.LongOperTrailingHtml != null)
                    txbLongOperTrailing.Text = item.LongOperTrailingHtml;

                fieldsPicker.SetSelectedFields(item.FastSearchSelectedFields);
                // Numbers are shown as text; SaveSettings parses them back with int.TryParse.
                txbLimitView.Text = item.LimitView.ToString();
                txbFastSearchResultLenght.Text = item.FastSearchResultLenght.ToString();

                cbCamlFilterEnable.Checked = item.IsEnableCamlFilter;
                cbFastSearchEnable.Checked = item.IsEnableFastSearch;
                cbTaxonomyEnable.Checked = item.IsEnableTaxonomy;
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            AppScripts.AddCss(this, AppStyles.App);
            AppScripts.AddScript(this, AppScript.JQuery);
            // ScriptManager emits a block only once per key and type. The true argument makes it
            // wrap the text in script tags.
            ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "globalVariable", GenerateGlobalJsVariables(), true);
            AppScripts.AddScript(this, AppScript.Settings);
        }

        /// <summary>
        /// Emits one global JavaScript variable per control, named by its server ID and holding its
        /// rendered ClientID. For example, it writes var ddlView = "&lt;client id&gt;"; and it also
        /// appends whatever script the fields picker supplies. Renaming a control's ID changes the
        /// variable name that client script sees.
        /// </summary>
        private string GenerateGlobalJsVariables()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("var {0} = \"{1}\";", cbCamlFilterEnable.ID, cbCamlFilterEnable.ClientID));
            sb.Append(string.Format("var {0} = \"{1}\";", cbFastSearchEnable.ID, cbFastSearchEnable.ClientID));
            sb.Append(string.Format("var {0} = \"{1}\";", txbFastSearchResultLenght.ID, txbFastSearchResultLenght.ClientID));
            sb.Append(string.Format("var {0} = \"{1}\";", cbTaxonomyEnable.ID, cbTaxonomyEnable.ClientID));
            sb.Append(fieldsPicker.GetClientScript());
            sb.Append(string.Format("var {0} = \"{1}\";", ddlView.ID, ddlView.ClientID));
            return sb.ToString();
        }

        /// <summary>
        /// Fixed entries come first: the current-view choice, the tree view with Guid.Empty as its
        /// value, then fixed GUID strings for the CAML builder, fast search and, only with taxonomy
        /// installed, the taxonomy picker. ListHelper.FillViews then adds the list's views, and
        /// SaveSettings stores the selected value as ListViewId.
        /// </summary>
        private void BindListView(SettingsListItem item)
        {
            ddlView.Items.Clear();
            ddlView.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Current_View"), "UseCurrentViewValue"));
            ddlView.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Tree_View"), Guid.Empty.ToString()));
            ddlView.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Caml_Builder"), "E7578EA4-96F8-47D4-A701-26DEF53541B8"));
            ddlView.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Fast_Search"), "9D1EA88D-112A-4D1C-B1A0-58C541410312"));

            if (TaxonomyControlHelper.IsProductInstalled())
            {
                ddlView.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("TaxonomyPicker"), "F576FA0C-AB7C-4DA3-BF73-390257F6085E"));
            }

            ListHelper.FillViews(ddlView, CurrentList, true);

            // In either branch the value to select equals the stored ListViewId, so a new item
            // selects the current-view entry. Matching ignores case, so a GUID stored in different
            // letter case still selects its entry.
            string selectedView = String.Empty;
            if (!item.ListViewId.Equals("UseCurrentViewValue"))
                selectedView = item.ListViewId;
            else
                selectedView = "UseCurrentViewValue";

            WebHelper.SelectByValueIgnoreCase(ddlView, selectedView);
        }

        /// <summary>
        /// Document libraries offer their file fields first, and every list then offers its
        /// non-hidden text fields. The values are field GUIDs, which SaveSettings resolves back
        /// through CurrentList.Fields.
        /// </summary>
        private void BindDefaultField(SettingsListItem item)
        {
            ddlField.Items.Clear();
            if (CurrentList.BaseType == SPBaseType.DocumentLibrary)
            {
                foreach (SPFieldFile fieldFile in CurrentList.Fields.OfType<SPFieldFile>())
                {
                    ddlField.Items.Add(new ListItem(fieldFile.Title, fieldFile.Id.ToString()));
                }
            }

            foreach (SPFieldText fieldText in CurrentList.Fields.OfType<SPFieldText>().Where(f => !f.Hidden))
            {
                ddlField.Items.Add(new ListItem(fieldText.Title, fieldText.Id.ToString()));
            }

            // Without a stored display field, or when its id matches no entry here, the dropdown
            // keeps its default selection, and SaveSettings stores that field.
            Field displayField = item.DisplayField;
            if (displayField != null)
            {
                WebHelper.SelectByValueIgnoreCase(ddlField, displayField.Id.ToString());
            }
        }

        /// <summary>
        /// Merges the stored fields with the list's current editable fields. Stored entries keep
        /// their order and flags, and each editable field not yet stored is appended. When nothing
        /// is stored, apply is true and every field comes in checked and applied; otherwise new
        /// fields arrive unchecked. For example, stored [A,B] and editable A,B,C gives [A,B,C] with
        /// C off.
        /// </summary>
        private void BindFields(SettingsListItem item)
        {
            List<Field> fields = item.SelectedFields;
            if (fields == null)
                fields = new List<Field>();
            bool apply = fields.Count == 0;

            foreach (SPField spfield in ListHelper.GetEditableFields(CurrentList))
            {
                if (!fields.Any(f => f.Id.Equals(spfield.Id)))
                {
                    fields.Add(new Field() { Apply = apply, Checked = apply, DisplayName = spfield.Title, Id = spfield.Id });
                }
            }

            // SetFields comes before RefreshFields so the view renders the merged list.
            vflv.SetFields(fields);
            vflv.RefreshFields();
        }

        /// <summary>
        /// Builds breadcrumb HTML. It walks from the list's web up through ParentWeb to the top,
        /// then reverses the trail so the top-level web comes first. It then adds the list's
        /// default view and a Settings link to the list settings page. Any exception yields an
        /// empty string instead of a partial trail.
        /// </summary>
        public string GetFolderBreadcrumbsHtml()
        {
            try
            {
                var web = CurrentWeb;
                var list = CurrentList;
                var breadcrumb = new List<string>();

                SPWeb parentWeb = list.ParentWeb;
                while (parentWeb != null)
                {
                    AddBreadcrumbElement(breadcrumb, parentWeb.Url, parentWeb.Title);
                    parentWeb = parentWeb.ParentWeb;
                }
                breadcrumb.Reverse();

                AddBreadcrumbElement(breadcrumb, list.DefaultViewUrl, list.Title);

                AddBreadcrumbElement(breadcrumb, Web.Url + "/_layouts/15/listedit.aspx?List=" + list.ID.ToString(), "Settings");

                return String.Join(Environment.NewLine, breadcrumb.ToArray());
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Each element is a link span followed by a separator span, so the joined trail also ends
        /// with a separator; the title is HTML-encoded before insertion.
        /// </summary>
        private static void AddBreadcrumbElement(List<string> breadcrumb, String url, String title)
        {
            breadcrumb.Add(String.Format("<span><a class=\"ms-sitemapdirectional\" href=\"{0}\">{1}</a></span><span> &gt; </span>", url, HttpUtility.HtmlEncode(title)));
        }
    }
}
