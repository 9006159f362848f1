/*
 * Admin page that adds or edits one field definition in the config list on the root web. The ID
 * query value picks the mode: a positive id loads that item into the form and the save updates it.
 * Otherwise the form starts empty and the save adds a definition to the field set named by the
 * FieldSet query value. Dropdowns are filled before the item is bound so stored selections can be
 * applied. The type dropdown shows one of four detail panels, and panel visibility later decides
 * which inputs the save requires. Saving hands everything to FieldDefinitionManager and returns to
 * the fields list page.
 */
namespace Prirador.SharePoint.ADConfigFeature
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint;

    [CLSCompliant(false)]
    public partial class FieldEdit : LayoutsPageBase
    {
        /// <summary>
        /// Joins all lookup values into one stored string and splits them again on load; a value
        /// that contains this sequence would come back as several values.
        /// </summary>
        private const string LookupValuesDivider = "^#*-*#^";

        /// <summary>
        /// Assigned only in BindListData, which runs on the first request, so both are null during
        /// postbacks.
        /// </summary>
        private SPWeb site;
        private SPList list;

        /// <summary>
        /// A missing or empty ID gives -1; a non-numeric one makes int.Parse throw.
        /// </summary>
        public int ItemId
        {
            get
            {
                if (!string.IsNullOrEmpty(Request["ID"]))
                {
                    return int.Parse(Request["ID"]);
                }
                else
                {
                    return -1;
                }
            }
        }

        public string FieldSet
        {
            get
            {
                return Request["FieldSet"];
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // Bounds for the sort order validator; btnSave_Click parses the sort order only after
            // Page.Validate has passed.
            this.rvSortOrder.MinimumValue = "1";
            this.rvSortOrder.MaximumValue = int.MaxValue.ToString();
            // Only site collection administrators may use the page; anyone else gets an exception
            // before anything is bound or saved.
            if (!SPContext.Current.Web.CurrentUser.IsSiteAdmin)
            {
                throw new Exception("Access Denied");
            }
            var web = SPContext.Current.Site.RootWeb;
            if (web != null)
            {
                hlHome.NavigateUrl = web.Url;
                hlSiteSettings.NavigateUrl = web.Url + "/_layouts/settings.aspx";
                hlSettingsPage.NavigateUrl = web.Url + "/_layouts/15/ADConfigFeature/ADSettings.aspx";
                hlFields.NavigateUrl = web.Url + "/_layouts/15/ADConfigFeature/ADFields.aspx";
                if (!string.IsNullOrEmpty(web.Name))
                {
                    hlHome.Text = web.Name;
                }
                else
                {
                    hlHome.Text = "Home";
                }
            }
            // Header and page title follow the mode: a negative ItemId means a new field.
            if (ItemId < 0)
            {
                lbHeader.Text = lbActionName.Text = ADConfigResources.NewFieldAdding;
                Title = ADConfigResources.NewFieldAdding;
            }
            else
            {
                lbHeader.Text = lbActionName.Text = ADConfigResources.FieldEditTitle;
                Title = ADConfigResources.FieldEditTitle;
            }
            // Lists are filled only on the first request, since postbacks restore them from view
            // state. Tabs, formats and types are bound before BindListData because it sets their
            // SelectedValue from the stored item, and those values must already be in the lists.
            if (!IsPostBack)
            {
                this.BindTabNames();
                this.BindFieldFormats();
                this.BindFieldTypes();
                this.BindListData();
            }
            // base.OnLoad comes last, so the page's Load handlers see the already bound controls.
            base.OnLoad(e);
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            this.btnSave.Click += new EventHandler(this.btnSave_Click);
            this.btnSave.Text = ADConfigResources.OK;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.btnCancel.Text = ADConfigResources.Cancel;
            this.cbAllowEmptyValues.CheckedChanged += new EventHandler(this.cbAllowEmptyValues_CheckedChanged);
            this.cbCaching.CheckedChanged += new EventHandler(this.cbCaching_CheckedChanged);
            this.cbAllowMultipleValues.CheckedChanged += new EventHandler(cbAllowMultipleValues_CheckedChanged);
            this.cbIsLookup.CheckedChanged += new EventHandler(cbIsLookup_CheckedChanged);
            this.ddlFieldType.SelectedIndexChanged += new EventHandler(ddlFieldType_SelectedIndexChanged);
            this.imbDeleteLookupValue.Click += new System.Web.UI.ImageClickEventHandler(this.imbDeleteLookupValue_Click);
            this.imbNewLookupValue.Click += new System.Web.UI.ImageClickEventHandler(this.imbNewLookupValue_Click);
            // Called during Init, which precedes OnLoad and BindTabNames' calls to
            // LicenseHelper.GetLocalizedResource.
            LicenseHelper.SetCurrentLocalization(new string[] { "1033.English" });
        }

        private void imbNewLookupValue_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            // The text is trimmed before the duplicate check and the add, so "Red " is skipped
            // when "Red" is already listed; the box is emptied either way.
            if (!string.IsNullOrEmpty(this.tbNewLookupValue.Text) && this.lbxLookupValues.Items.FindByValue(this.tbNewLookupValue.Text.Trim()) == null)
            {
                this.lbxLookupValues.Items.Add(new ListItem(this.tbNewLookupValue.Text.Trim(), this.tbNewLookupValue.Text.Trim()));
            }
            this.tbNewLookupValue.Text = "";
        }

        private void imbDeleteLookupValue_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            if (this.lbxLookupValues.SelectedItem != null)
            {
                this.lbxLookupValues.Items.Remove(this.lbxLookupValues.SelectedItem);
            }
        }

        private void ddlFieldType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Each change starts from a reset with empty values allowed and caching off, then the
            // chosen type sets panels and checkboxes. A value outside the six cases leaves the
            // panels as they were.
            this.cbAllowEmptyValues.Enabled = true;
            this.cbCaching.Enabled = false;
            this.cbCaching.Checked = false;
            switch (this.ddlFieldType.SelectedValue)
            {
                case "String":
                    {
                        this.pnTextField.Visible = true;
                        this.pnIntegerField.Visible = false;
                        this.pnPersonField.Visible = false;
                        this.pnDateTimeField.Visible = false;
                        break;
                    }
                case "Integer":
                    {
                        this.pnTextField.Visible = false;
                        this.pnIntegerField.Visible = true;
                        this.pnPersonField.Visible = false;
                        this.pnDateTimeField.Visible = false;
                        break;
                    }
                // Person is the only type that enables caching, and choosing it turns caching on.
                case "Person":
                    {
                        this.pnTextField.Visible = false;
                        this.pnIntegerField.Visible = false;
                        this.pnPersonField.Visible = true;
                        this.pnDateTimeField.Visible = false;
                        this.cbCaching.Enabled = true;
                        this.cbCaching.Checked = true;
                        break;
                    }
                case "DateTime":
                    {
                        this.pnTextField.Visible = false;
                        this.pnIntegerField.Visible = false;
                        this.pnPersonField.Visible = false;
                        this.pnDateTimeField.Visible = true;
                        break;
                    }
                // Boolean fields may not be empty, so the box is locked unchecked.
                case "Boolean":
                    {
                        this.pnTextField.Visible = false;
                        this.pnIntegerField.Visible = false;
                        this.pnPersonField.Visible = false;
                        this.pnDateTimeField.Visible = false;
                        this.cbAllowEmptyValues.Enabled = false;
                        this.cbAllowEmptyValues.Checked = false;
                        break;
                    }
                // Image fields may always be empty, so the box is locked checked.
                case "Image":
                    {
                        this.pnTextField.Visible = false;
                        this.pnIntegerField.Visible = false;
                        this.pnPersonField.Visible = false;
                        this.pnDateTimeField.Visible = false;
                        this.cbAllowEmptyValues.Enabled = false;
                        this.cbAllowEmptyValues.Checked = true;
                        break;
                    }
            }
        }

        /// <summary>
        /// For text fields, lookup and multiple values exclude each other: checking one clears the
        /// other. For other types both may stay checked.
        /// </summary>
        private void cbIsLookup_CheckedChanged(object sender, EventArgs e)
        {
            if (this.cbIsLookup.Checked && this.pnTextField.Visible)
            {
                this.cbAllowMultipleValues.Checked = false;
            }
        }

        private void cbAllowMultipleValues_CheckedChanged(object sender, EventArgs e)
        {
            if (cbAllowMultipleValues.Checked && this.pnTextField.Visible)
            {
                this.cbIsLookup.Checked = false;
            }
        }

        private void cbAllowEmptyValues_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void cbCaching_CheckedChanged(object sender, EventArgs e)
        {

        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            SPWeb web = SPContext.Current.Site.RootWeb;
            Response.Redirect(SPContext.Current.Site.Url + "/_layouts/15/ADConfigFeature/ADFields.aspx", true);
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            // Runs every validator, including the sort order range, before any input is read.
            Page.Validate();
            if (!this.Page.IsValid)
            {
                return;
            }
            int maxLenth = 0;
            // An empty box saves 0; "250" saves 250, while "abc" shows the format message and
            // stops the save.
            if (this.tbMaxValueLength.Text.Trim().Length > 0 && !int.TryParse(this.tbMaxValueLength.Text, out maxLenth))
            {
                this.lbMaxVLMessage.Text = "Incorrect value format.";
                this.lbMaxVLMessage.Visible = true;
                return;
            }
            // A text field marked as lookup needs at least one lookup value; otherwise the save
            // stops without a message.
            if (this.pnTextField.Visible && this.cbIsLookup.Checked && this.lbxLookupValues.Items.Count == 0)
            {
                return;
            }
            string lookupValues = string.Empty;
            // Values are joined in list order, so "A" and "B" are stored as A, the divider, then
            // B. Lookup values are saved whatever the type.
            if (this.lbxLookupValues.Items != null && this.lbxLookupValues.Items.Count > 0)
            {
                List<string> values = new List<string>();
                foreach (ListItem item in this.lbxLookupValues.Items)
                {
                    values.Add(item.Value);
                }
                lookupValues = string.Join(LookupValuesDivider, values.ToArray());
            }
            // The None entry of the format list is stored as an empty format.
            string fieldFormat = this.ddlFieldFormats.SelectedValue == ADConfigResources.None ? "" : this.ddlFieldFormats.SelectedValue;
            string persons = string.Empty;
            // A person field must name at least one person; with an empty box the save stops
            // without a message.
            if (this.pnPersonField.Visible && string.IsNullOrEmpty(this.tbPersons.Text)) {
                return;
            }
            if (!string.IsNullOrEmpty(this.tbPersons.Text))
            {
                // One person per line: the text is split on CRLF with empty lines dropped, each
                // entry is trimmed, and the entries are joined with semicolons. So "a", " b", ""
                // and "c" on four lines become a;b;c. BindListData reverses this on load.
                var arr = this.tbPersons.Text.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                if (arr != null && arr.Length > 0)
                {
                    for (var i = 0; i < arr.Length; i++)
                    {
                        arr[i] = arr[i].Trim();
                    }
                    persons = string.Join(";", arr);
                }
            }
            // Each bound stays null unless its box holds an integer: "10" gives 10, and an empty
            // or non-numeric box gives no bound.
            int? minIntVal = null, maxIntVal = null;
            int tmpval = -1;
            if (int.TryParse(this.tbMinValue.Text.Trim(), out tmpval)) {
                minIntVal = tmpval;
            }
            if (int.TryParse(this.tbMaxValue.Text.Trim(), out tmpval))
            {
                maxIntVal = tmpval;
            }
            // A positive ItemId updates that item; otherwise a new definition is added to the
            // field set from the query string. The add passes three more arguments, all true, that
            // the update call does not take.
            if (ItemId > 0)
            {
                FieldDefinitionManager.UpdateFieldDefinition(ItemId, tbPropertyName.Text, tbDisplayName.Text, ddlTabName.SelectedValue, int.Parse(tbSortOrder.Text), cbAllowEmptyValues.Checked, cbAllowMultipleValues.Checked, fieldFormat, maxLenth, this.cbIsLookup.Checked, lookupValues, this.ddlFieldType.SelectedValue, minIntVal, maxIntVal, persons, cbDateOnly.Checked, this.cbCaching.Checked);
            }
            else
            {
                FieldDefinitionManager.AddFieldDefinition(this.FieldSet, this.tbPropertyName.Text, this.tbDisplayName.Text, this.ddlTabName.SelectedValue, int.Parse(this.tbSortOrder.Text), true, true, true, this.cbAllowEmptyValues.Checked, this.cbAllowMultipleValues.Checked, fieldFormat, maxLenth, this.cbIsLookup.Checked, lookupValues, this.ddlFieldType.SelectedValue, minIntVal, maxIntVal, persons, cbDateOnly.Checked, this.cbCaching.Checked);
            }
            // With endResponse true the request ends at this redirect.
            Response.Redirect(SPContext.Current.Web.Url + "/_layouts/15/ADConfigFeature/ADFields.aspx", true);
        }

        /// <summary>
        /// The item values are the strings that both type switches compare against and that the
        /// save stores as the field type; only the displayed text is localized.
        /// </summary>
        private void BindFieldTypes()
        {
            this.ddlFieldType.Items.Clear();
            this.ddlFieldType.Items.Add(new ListItem(ADConfigResources.FieldTypeString, "String"));
            this.ddlFieldType.Items.Add(new ListItem(ADConfigResources.FieldTypeInteger, "Integer"));
            this.ddlFieldType.Items.Add(new ListItem(ADConfigResources.FieldTypeBoolean, "Boolean"));
            this.ddlFieldType.Items.Add(new ListItem(ADConfigResources.FieldTypePerson, "Person"));
            this.ddlFieldType.Items.Add(new ListItem(ADConfigResources.FieldTypeDateTime, "DateTime"));
            this.ddlFieldType.Items.Add(new ListItem(ADConfigResources.FieldTypeImage, "Image"));
        }

        /// <summary>
        /// Loads the stored definition into the form. The type is selected first so the switch can
        /// show the right panel, then the other columns are copied. The boolean columns are cast
        /// directly, so they must hold values. A new field gets the text panel by default.
        /// </summary>
        private void BindListData()
        {
            this.site = SPContext.Current.Site.RootWeb;
            this.list = ActiveDirectoryConfigSetup.GetOrCreateConfigList(site);
            if (this.list != null)
            {
                if (ItemId > 0)
                {
                    SPListItem currentItem = this.list.Items.GetItemById(ItemId);
                    if (currentItem != null)
                    {
                        // An empty or missing type keeps the first entry, String, selected.
                        if (currentItem["FieldType"] != null && !string.IsNullOrEmpty(currentItem["FieldType"].ToString()))
                        {
                            this.ddlFieldType.SelectedValue = currentItem["FieldType"].ToString();
                        }
                        this.cbAllowEmptyValues.Enabled = true;
                        this.cbCaching.Enabled = false;
                        switch (this.ddlFieldType.SelectedValue)
                        {
                            case "String":
                                {
                                    this.pnTextField.Visible = true;
                                    this.pnIntegerField.Visible = false;
                                    this.pnPersonField.Visible = false;
                                    this.pnDateTimeField.Visible = false;
                                    break;
                                }
                            case "Integer":
                                {
                                    this.pnTextField.Visible = false;
                                    this.pnIntegerField.Visible = true;
                                    this.pnPersonField.Visible = false;
                                    this.pnDateTimeField.Visible = false;
                                    break;
                                }
                            case "Person":
                                {
                                    this.pnTextField.Visible = false;
                                    this.pnIntegerField.Visible = false;
                                    this.pnPersonField.Visible = true;
                                    this.pnDateTimeField.Visible = false;
                                    this.cbCaching.Enabled = true;
                                    break;
                                }
                            case "DateTime":
                                {
                                    this.pnTextField.Visible = false;
                                    this.pnIntegerField.Visible = false;
                                    this.pnPersonField.Visible = false;
                                    this.pnDateTimeField.Visible = true;
                                    break;
                                }
                            case "Boolean":
                                {
                                    this.pnTextField.Visible = false;
                                    this.pnIntegerField.Visible = false;
                                    this.pnPersonField.Visible = false;
                                    this.pnDateTimeField.Visible = false;
                                    this.cbAllowEmptyValues.Enabled = false;
                                    this.cbAllowEmptyValues.Checked = false;
                                    break;
                                }
                            case "Image":
                                {
                                    this.pnTextField.Visible = false;
                                    this.pnIntegerField.Visible = false;
                                    this.pnPersonField.Visible = false;
                                    this.pnDateTimeField.Visible = false;
                                    this.cbAllowEmptyValues.Enabled = false;
                                    this.cbAllowEmptyValues.Checked = true;
                                    break;
                                }
                        }
                        // Title holds the display name and PropertyName the property name.
                        this.tbDisplayName.Text = currentItem["Title"].ToString();
                        this.tbPropertyName.Text = currentItem["PropertyName"].ToString();
                        this.tbSortOrder.Text = currentItem["SortOrder"].ToString();
                        // The stored tab must be one of the four names BindTabNames adds; ASP.NET
                        // throws when SelectedValue is set to a value that is not in the list.
                        this.ddlTabName.SelectedValue = currentItem["TabName"].ToString();
                        // A format is selected only if it is still among the bound formats;
                        // otherwise the default selection stays.
                        if (currentItem["FieldFormat"] != null && !string.IsNullOrEmpty(currentItem["FieldFormat"].ToString()) && this.ddlFieldFormats.Items.FindByValue(currentItem["FieldFormat"].ToString()) != null)
                        {
                            this.ddlFieldFormats.SelectedValue = currentItem["FieldFormat"].ToString();
                        }
                        this.cbAllowEmptyValues.Checked = (bool)currentItem["AllowEmptyValues"];
                        // Caching is checked when the item's property bag holds PersonCacheKey,
                        // independent of the type switch above.
                        this.cbCaching.Checked = currentItem.Properties.Contains(FieldDefinitionManager.PersonCacheKey);
                        this.cbAllowMultipleValues.Checked = (bool)currentItem["AllowMultipleValues"];
                        if (currentItem["MaxValueLength"] != null)
                        {
                            this.tbMaxValueLength.Text = int.Parse(currentItem["MaxValueLength"].ToString()).ToString();
                        }
                        this.cbIsLookup.Checked = (bool)currentItem["IsLookup"];
                        if (currentItem["LookupValues"] != null && currentItem["LookupValues"].ToString().Length > 0)
                        {
                            this.lbxLookupValues.Items.Clear();
                            // Splits on the same divider the save joins with and drops empty
                            // pieces; the box is cleared first, so the stored values replace any
                            // already shown.
                            var arr = currentItem["LookupValues"].ToString().Split(new string[] { LookupValuesDivider }, StringSplitOptions.RemoveEmptyEntries);
                            if (arr != null && arr.Length > 0)
                            {
                                foreach (var item in arr)
                                {
                                    this.lbxLookupValues.Items.Add(new ListItem(item, item));
                                }
                            }
                        }
                        if (currentItem["MinIntValue"] != null) {
                            int iVal = 0;
                            if (int.TryParse(currentItem["MinIntValue"].ToString(), out iVal)) {
                                tbMinValue.Text = iVal.ToString();
                            }
                        }
                        if (currentItem["MaxIntValue"] != null)
                        {
                            int iVal = 0;
                            if (int.TryParse(currentItem["MaxIntValue"].ToString(), out iVal))
                            {
                                tbMaxValue.Text = iVal.ToString();
                            }
                        }
                        if (currentItem["Persons"] != null && !string.IsNullOrEmpty(currentItem["Persons"].ToString()))
                        {
                            // Semicolons become line breaks, the reverse of the save, so a;b shows
                            // as two lines.
                            this.tbPersons.Text = currentItem["Persons"].ToString().Replace(";", "\r\n");
                        }
                        if (currentItem["DateOnly"] != null)
                        {
                            this.cbDateOnly.Checked = (bool)currentItem["DateOnly"];
                        }
                    }
                }
                else
                {
                    this.pnTextField.Visible = true;
                    this.pnIntegerField.Visible = false;
                    this.pnPersonField.Visible = false;
                    this.pnDateTimeField.Visible = false;
                }
            }
        }

        private void BindTabNames()
        {
            // Only the four known tab names get an entry, with localized text and the English name
            // as value; other names are skipped. The list is cleared only when there are names to
            // add.
            var tabNames = FieldDefinitionManager.GetTabNames();
            if (tabNames != null && tabNames.Count > 0)
            {
                this.ddlTabName.Items.Clear();
                foreach (var tabName in tabNames)
                {
                    switch (tabName)
                    {
                        case "General":
                            this.ddlTabName.Items.Add(new ListItem(LicenseHelper.GetLocalizedResource("General"), "General"));
                            break;
                        case "Organization":
                            this.ddlTabName.Items.Add(new ListItem(LicenseHelper.GetLocalizedResource("Organization"), "Organization"));
                            break;
                        case "About Me":
                            this.ddlTabName.Items.Add(new ListItem(LicenseHelper.GetLocalizedResource("AboutMe"), "About Me"));
                            break;
                        case "Contact Information":
                            this.ddlTabName.Items.Add(new ListItem(LicenseHelper.GetLocalizedResource("ContactInformation"), "Contact Information"));
                            break;
                    }
                }
            }
        }

        private void BindFieldFormats()
        {
            // Title serves as both text and value, so the format name is what the save stores and
            // what BindListData looks up.
            this.ddlFieldFormats.DataSource = FieldDefinitionManager.GetFieldListTable(true);
            this.ddlFieldFormats.DataTextField = "Title";
            this.ddlFieldFormats.DataValueField = "Title";
            this.ddlFieldFormats.DataBind();
        }
    }
}
