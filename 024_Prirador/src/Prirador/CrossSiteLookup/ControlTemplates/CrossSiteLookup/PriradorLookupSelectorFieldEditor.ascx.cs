/*
 * Editor control for a custom lookup column that can take its values from a list in any web of the
 * current site collection, and that can also turn an existing standard lookup column of the
 * current list into this column type. InitializeWithField runs once per editing session, guarded
 * by IsFirstLoad in ViewState. It binds the site URL box, the source-list dropdown and the
 * controls that depend on them, either from defaults or from the stored properties of the field
 * being edited. Postback handlers then rebind the dependent dropdowns when the user changes the
 * site URL, the source list, the dependency checkbox or the filter mode. They share the selected
 * web through SelectedWebId in ViewState and the edited field through fldPriradorLookupSelector.
 * OnSaveChange copies the control state back into the field's string properties and, through
 * reflection, sets the list, web, multi-value and type attributes of the field.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using Microsoft.SharePoint.WebControls;
using Prirador.CrossSiteLookup;
using System.Data;
using System.Reflection;
using Microsoft.SharePoint.Utilities;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Json;
using Prirador.CrossSiteLookup.Helpers;
using Prirador.CrossSiteLookup.FieldTypeCode;
using SPExtensions;

namespace Prirador.CrossSiteLookup.ControlTemplates.CrossSiteLookup
{
    /// <summary>
    /// SharePoint hands the edited field to InitializeWithField, which must run before the handlers
    /// below, because they read fldPriradorLookupSelector and SelectedWebId. OnSaveChange then
    /// writes the control values into the field.
    /// </summary>
    public class PriradorLookupSelectorFieldEditor : LicenseFieldEditor, IFieldEditor
    {
        /// <summary>
        /// These protected fields are filled by the page parser from the controls in the markup
        /// that carry the same IDs, so renaming one here or in the markup breaks the link between
        /// them.
        /// </summary>
        protected InputFormControl ifcSiteUrl;
        protected InputFormControl ifcConvert;
        protected InputFormControl ifcFilterExpr;
        protected InputFormControl ifcShowOtherColumns;
        protected InputFormControl ifcDepend;
        protected InputFormControl ifcList;
        protected InputFormControl ifcDispColumn;
        protected LinkButton lbtnConvert;
        protected TextBox tbxSiteUrl;
        protected TextBox tbxLogin;
        protected TextBox tbxPassword;
        protected Label lblLogin;
        protected Label lblPassword;
        protected Label lblFilter;
        protected Label lblTrigger;
        protected Label lblTriggerColumnGroup;
        protected Label lblError;
        protected Label lblConvert;
        protected Label lblShowAdditionalFields;
        protected DropDownList ddlLookupFieldTargetList;
        protected DropDownList ddlDisplayColumn;
        protected DropDownList ddlFilter;
        protected DropDownList ddlTrigger;
        protected DropDownList ddlTriggerColumnGroup;
        protected DropDownList ddlShowOtherColumns;
        protected DropDownList ddlConvert;
        protected Button btnRefreshSiteUrl;
        protected Button btnAdd;
        protected Button btnUp;
        protected Button btnDown;
        protected Button btnRemove;
        protected Button btnConvert;
        protected CheckBox cbUseWebService;
        protected CheckBox cbDepend;
        protected CheckBox cbAllowMultiplevalues;
        protected CheckBox cbRmvDplItems;
        protected CheckBoxList cblShowAdditionalFields;
        protected Panel pnlLogin;
        protected Panel pnlDepend;
        protected Panel pnlConvert;
        protected PlaceHolder phFE;
        protected PlaceHolder phLV;
        protected PlaceHolder phLicense;
        protected RadioButtonList rblFE;
        protected ListBox lbShowOtherColumns;
        /// <summary>
        /// Set on every request by InitializeWithField. It is null when a new column is being
        /// created, or when the field is not of this type; GetDisplayFields, FixRecursion and
        /// BindTriggerColumnGroupAndTrigger all check for or depend on this.
        /// </summary>
        private PriradorLookupSelector fldPriradorLookupSelector;
        protected UpdatePanel UpdatePanelError;
        protected UpdatePanel UpdatePanel1;
        protected UpdatePanel UpdatePanelBtnRefresh;
        protected UpdatePanel UpdatePanelLogin;
        protected UpdatePanel UpdatePanel2;
        protected UpdatePanel UpdatePanelDispColumn;
        protected UpdatePanel up3;
        protected UpdatePanel UpdatePanelMultiColumn;
        protected UpdatePanel UpdatePanelFilter;
        protected UpdatePanel UpdatePanelDependCb;
        protected UpdatePanel UpdatePanelDepend;
        protected UserControl ifcRelation;
        protected RadioButtonList rblRelation1;
        protected UpdatePanel upConvert;

        /// <summary>
        /// Hides the base member with new and always reports false.
        /// </summary>
        public new bool DisplayAsNewSection
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Kept in ViewState, so it survives postbacks. A missing entry counts as false; while it
        /// is true, most handlers return at once and leave the controls unchanged.
        /// </summary>
        private bool HasError
        {
            get
            {
                if (ViewState["HasError"] == null)
                {
                    return false;
                }
                return (bool)ViewState["HasError"];
            }
            set
            {
                ViewState["HasError"] = value;
            }
        }

        /// <summary>
        /// A missing ViewState entry means the first request of the session. InitializeWithField
        /// sets this to false before binding, so later postbacks keep what the control ViewState
        /// restores and do not overwrite the user's choices with the stored field values.
        /// </summary>
        private bool IsFirstLoad
        {
            get
            {
                if (ViewState["IsFirstLoad"] == null)
                    return true;
                return (bool)ViewState["IsFirstLoad"];
            }
            set
            {
                ViewState["IsFirstLoad"] = value;
            }
        }

        /// <summary>
        /// Returns Guid.Empty when nothing is selected. The item values are list ID strings written
        /// by BindSourceList, so the Guid constructor can parse them.
        /// </summary>
        private Guid DropdownSelectedLookupListId
        {
            get
            {
                if (ddlLookupFieldTargetList.SelectedIndex < 0)
                {
                    return Guid.Empty;
                }
                return new Guid(ddlLookupFieldTargetList.SelectedValue);
            }
        }

        /// <summary>
        /// Falls back to the current web when no web was stored yet. InitializeWithField and the
        /// site refresh handler set it, and every SPWeb opened in this class uses it.
        /// </summary>
        private Guid SelectedWebId
        {
            get
            {
                if (ViewState["SelectedWebId"] == null)
                {
                    return SPContext.Current.Web.ID;
                }
                return (Guid)ViewState["SelectedWebId"];
            }
            set
            {
                ViewState["SelectedWebId"] = value;
            }
        }

        /// <summary>
        /// Every SPSite in this class is opened from this ID, so the source web always has to lie
        /// inside the current site collection.
        /// </summary>
        private Guid CurrentSiteId
        {
            get
            {
                return SPContext.Current.Site.ID;
            }
        }

        #region Event handles

        /// <summary>
        /// Labels and event handlers are not kept across postbacks, so they are set up again on
        /// every request. This has to happen in Init, before postback events are raised, or the
        /// click and change handlers would not fire.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            AddLocalization();
            AddEventsSubscription();
        }
        /// <summary>
        /// When the license check fails, every input section is hidden and the rest of the load is
        /// skipped.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            if (!LicenseFieldEditor.CheckLicense(new FieldLicenseBaseControl(), phLicense, true))
            {
                ifcSiteUrl.Visible = false;
                ifcList.Visible = false;
                ifcConvert.Visible = false;
                ifcFilterExpr.Visible = false;
                ifcShowOtherColumns.Visible = false;
                ifcDepend.Visible = false;
                ifcDispColumn.Visible = false;
                return;
            }
            // The list-view dropdown is created in code, so it must be added again on every
            // postback, before its posted value and ViewState are needed. SetFilterExpression does
            // this while ListView is the selected filter mode.
            SetFilterExpression(rblFE);
        }

        /// <summary>
        /// Each string comes from ResourceHelper by the key given here; each key stands for one
        /// control caption.
        /// </summary>
        private void AddLocalization()
        {
            ifcSiteUrl.LabelText = ResourceHelper.GetLocalizedString("SourceSiteUrl");
            ifcConvert.LabelText = ResourceHelper.GetLocalizedString("Convert");
            ifcFilterExpr.LabelText = ResourceHelper.GetLocalizedString("FiltersOptions");
            ifcShowOtherColumns.LabelText = ResourceHelper.GetLocalizedString("ShowOtherColumns");
            ifcDepend.LabelText = ResourceHelper.GetLocalizedString("FieldDependOptions");
            lbtnConvert.Text = ResourceHelper.GetLocalizedString("ConvertLink");
            lblLogin.Text = ResourceHelper.GetLocalizedString("WebServiceLogin");
            lblPassword.Text = ResourceHelper.GetLocalizedString("WebServicePassword");
            lblFilter.Text = ResourceHelper.GetLocalizedString("SourceListFilterColumn");
            lblTrigger.Text = ResourceHelper.GetLocalizedString("CurrentListTriggerColumn");
            lblTriggerColumnGroup.Text = ResourceHelper.GetLocalizedString("CurrentListTriggerColumnGroup");
            lblShowAdditionalFields.Text = ResourceHelper.GetLocalizedString("ShowAdditionalFields");
            btnRefreshSiteUrl.Text = ResourceHelper.GetLocalizedString("Refresh");
            btnAdd.Text = ResourceHelper.GetLocalizedString("Add");
            btnUp.Text = ResourceHelper.GetLocalizedString("Up");
            btnDown.Text = ResourceHelper.GetLocalizedString("Down");
            btnRemove.Text = ResourceHelper.GetLocalizedString("Remove");
            btnConvert.Text = ResourceHelper.GetLocalizedString("ConvertButton");
            cbUseWebService.Text = ResourceHelper.GetLocalizedString("UseWebService");
            cbAllowMultiplevalues.Text = ResourceHelper.GetLocalizedString("AllowMultipleValues");
            cbDepend.Text = ResourceHelper.GetLocalizedString("MakeThisDependColumn");
            cbRmvDplItems.Text = ResourceHelper.GetLocalizedString("RemoveDuplicateItems");
        }

        private void AddEventsSubscription()
        {
            this.lbtnConvert.Click += new EventHandler(lbtnConvert_Click);
            this.btnConvert.Click += new EventHandler(btnConvert_Click);
            this.cbUseWebService.CheckedChanged += new EventHandler(cbUseWebService_CheckedChanged);
            this.cbDepend.CheckedChanged += new EventHandler(cbDepend_CheckedChanged);
            this.ddlLookupFieldTargetList.SelectedIndexChanged += new EventHandler(ddlList1_SelectedIndexChanged);
            this.ddlTriggerColumnGroup.SelectedIndexChanged += new EventHandler(ddlTriggerColumnGroup_SelectedIndexChanged);
            this.btnRefreshSiteUrl.Click += new EventHandler(btnRefreshSiteUrl_Click);
            this.btnAdd.Click += new EventHandler(btnAdd_Click);
            this.btnUp.Click += new EventHandler(btnUp_Click);
            this.btnDown.Click += new EventHandler(btnDown_Click);
            this.btnRemove.Click += new EventHandler(btnRemove_Click);
            this.rblFE.SelectedIndexChanged += new EventHandler(rblFE_SelectedIndexChanged);
        }

        /// <summary>
        /// Exact, case-sensitive comparison with the group name "_Hidden";
        /// BindTriggerColumnGroupAndTrigger uses it to leave that group out of the group dropdown.
        /// </summary>
        bool IsInHiddenGroup(string groupName)
        {
            return (groupName == "_Hidden");
        }
        /// <summary>
        /// Used only when there is no list context (site columns). It rebinds the trigger dropdown
        /// with the web's available fields whose Group equals the text of the chosen group, showing
        /// titles and posting internal names.
        /// </summary>
        private void ddlTriggerColumnGroup_SelectedIndexChanged(object sender, EventArgs e)
        {
            var filteretFields = SPContext.Current.Web.AvailableFields.Cast<SPField>().Where(x => ddlTriggerColumnGroup.SelectedItem.Text.Equals(x.Group));
            ddlTrigger.DataSource = filteretFields;
            ddlTrigger.DataTextField = "Title";
            ddlTrigger.DataValueField = "InternalName";
            ddlTrigger.DataBind();
        }

        /// <summary>
        /// Turns the lookup column chosen in ddlConvert into this column type in place. The SPSite
        /// and SPWeb are opened again inside RunWithElevatedPrivileges, because objects taken from
        /// SPContext keep the calling user's identity. AllowUnsafeUpdates is saved and restored in
        /// finally, so the web keeps its earlier setting even when the update throws. Errors are
        /// only logged, and the redirect below still runs.
        /// </summary>
        void btnConvert_Click(object sender, EventArgs e)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite selectedSite = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb selectedWeb = selectedSite.OpenWeb(SPContext.Current.Web.ID))
                    {
                        bool unsafeState = selectedWeb.AllowUnsafeUpdates;
                        selectedWeb.AllowUnsafeUpdates = true;
                        try
                        {
                            SPList list = selectedWeb.Lists[SPContext.Current.ListId];
                            var lookupField = list.Fields[new Guid(ddlConvert.SelectedValue)];
                            // A field that is not an SPFieldLookup is left untouched, and no
                            // message is shown.
                            if (lookupField is SPFieldLookup)
                            {
                                var tmp = lookupField as SPFieldLookup;
                                bool isMulti = tmp.AllowMultipleValues;

                                // Preserve the original value
                                Type type = tmp.GetType();
                                // SetFieldBoolValue is a non-public instance method, so it is
                                // reached through reflection and called with "Mult" and the
                                // current multi-value flag. That flag is then assigned again
                                // through the public property.
                                MethodInfo mi = type.GetMethod("SetFieldBoolValue", BindingFlags.Instance | BindingFlags.NonPublic);
                                mi.Invoke(tmp, new object[] { "Mult", isMulti });
                                tmp.AllowMultipleValues = isMulti;

                                mi = type.GetMethod("SetFieldAttributeValue", BindingFlags.Instance | BindingFlags.NonPublic);
                                // The Type attribute gets the class name:
                                // PriradorLookupSelectorMulti for multi-value columns, otherwise
                                // PriradorLookupSelector.
                                var fieldType = (isMulti) ? typeof(PriradorLookupSelectorMulti).Name : typeof(PriradorLookupSelector).Name;
                                mi.Invoke(tmp, new object[] { "Type", fieldType });
                                tmp.SetCustomProperty("siteUrl", SPContext.Current.Web.Url);
                                // LookupList holds the list ID in braces. They are stripped so
                                // that the "list" property holds the bare GUID text, for example
                                // "{X}" becomes "X", which is the same form the list dropdown uses
                                // as its values.
                                tmp.SetCustomProperty("list", tmp.LookupList.Replace("{", "").Replace("}", ""));
                                tmp.SetCustomProperty("displayColumn", tmp.LookupField);
                                // A converted column starts with the dependency, web-service and
                                // duplicate-removal options switched off, each stored as the text
                                // of false.
                                tmp.SetCustomProperty("enableRelationship", false.ToString());
                                tmp.SetCustomProperty("isMultivalue", tmp.AllowMultipleValues);
                                tmp.SetCustomProperty("useWebService", false.ToString());
                                tmp.SetCustomProperty("rmvDplItems", false.ToString());
                                // Update persists the changed attributes and custom properties of
                                // the column.
                                tmp.Update();
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteToLog(ex.ToString());
                        }
                        finally
                        {
                            selectedWeb.AllowUnsafeUpdates = unsafeState;
                        }
                    }
                }
            });
            // The Source query parameter is HTML-decoded and used only when IsLocalRedirectUrl
            // accepts it. Otherwise the user goes to the list settings page of the current list,
            // whose ID is URL-encoded.
            string redirectUrl = string.Empty;
            if (!string.IsNullOrEmpty(Request.QueryString["Source"]))
            {
                redirectUrl = HttpUtility.HtmlDecode(Request.QueryString["Source"]);
            }
            if (string.IsNullOrEmpty(redirectUrl) || !IsLocalRedirectUrl(redirectUrl))
            {
                redirectUrl = SPContext.Current.Web.Url + "/_layouts/listedit.aspx?List=" + HttpUtility.UrlEncode(SPContext.Current.ListId.ToString());
            }
            SPUtility.Redirect(redirectUrl, SPRedirectFlags.Default, System.Web.HttpContext.Current);
        }

        /// <summary>
        /// Accepts a relative URL unless it starts with two slashes, a backslash, or a slash
        /// followed by a backslash; those forms name a host. For example "/sites/a/page.aspx"
        /// passes and "//host/x" fails. An absolute URL must use http or https, and its host must
        /// match the request host or the site collection host, compared without regard to case.
        /// Text that Uri cannot parse is rejected.
        /// </summary>
        private bool IsLocalRedirectUrl(string url)
        {
            string trimmed = url.Trim();
            Uri uri;
            if (!Uri.TryCreate(trimmed, UriKind.RelativeOrAbsolute, out uri))
            {
                return false;
            }
            if (!uri.IsAbsoluteUri)
            {
                return !trimmed.StartsWith("//") && !trimmed.StartsWith("\\") && !trimmed.StartsWith("/\\");
            }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }
            Uri siteUri = new Uri(SPContext.Current.Site.Url);
            return string.Equals(uri.Host, Request.Url.Host, StringComparison.OrdinalIgnoreCase)
                || string.Equals(uri.Host, siteUri.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The first click shows the panel and fills it. Clicks that come while the panel is
        /// already visible return without rebinding, so the list of columns is not refreshed until
        /// the panel is hidden again.
        /// </summary>
        void lbtnConvert_Click(object sender, EventArgs e)
        {
            if (pnlConvert.Visible == false)
            {
                pnlConvert.Visible = true;
            }
            else
            {
                return;
            }
            ddlConvert.Items.Clear();
            // Retrieve all SPFields
            SPFieldCollection fields = SPContext.Current.List.Fields;
            // Only visible lookup fields of the current list are offered. Each item shows the
            // title and posts the field ID, which btnConvert_Click parses back into a Guid.
            var tmp = fields.OfType<SPFieldLookup>().Where(f => f.Hidden == false).Select(f => new ListItem(f.Title, f.Id.ToString()));
            if (tmp.Any())
            {
                ddlConvert.Items.AddRange(tmp.ToArray());
            }
            // The convert button stays disabled when the list has no visible lookup field, so
            // btnConvert_Click never gets an empty selection from this panel.
            btnConvert.Enabled = ddlConvert.Items.Count > 0;
        }

        /// <summary>
        /// Resolves the typed URL to a web. If that fails, the error is logged and the message
        /// shows the typed text, while SelectedWebId and the bound lists stay as they were.
        /// </summary>
        void btnRefreshSiteUrl_Click(object sender, EventArgs e)
        {
            if (HasError)
            {
                return;
            }
            ShowError(false, null);
            Guid siteId;
            try
            {
                siteId = GetWebId(tbxSiteUrl.Text);
            }
            catch (Exception ex)
            {
                LogHelper.WriteToLog(ex);
                ShowError(true, tbxSiteUrl.Text);
                return;
            }
            // The text box is rewritten with the web's own URL, which makes a typed relative or
            // partial URL uniform.
            tbxSiteUrl.Text = GetWebUrlById(siteId);
            SelectedWebId = siteId;
            using (SPSite selectedSite = new SPSite(CurrentSiteId))
            {
                using (SPWeb web = selectedSite.OpenWeb(SelectedWebId))
                {
                    // The list dropdown is rebound for the new web. With no explicit selection, a
                    // DropDownList reports its first item as selected, so every dependent control
                    // is bound from the first visible list.
                    BindSourceList(ddlLookupFieldTargetList, web);
                    PopulateShowFieldDropDown(ddlDisplayColumn, DropdownSelectedLookupListId, null);
                    BindColumnList(ddlFilter, web,
                        new Guid(ddlLookupFieldTargetList.SelectedValue), FieldTypes.WithoutHidden | FieldTypes.HideReadOnly);
                    BindColumnList(ddlShowOtherColumns, web,
                        new Guid(ddlLookupFieldTargetList.SelectedValue), FieldTypes.WithoutHidden | FieldTypes.HideReadOnly);
                    PopulateShowFieldDropDown(cblShowAdditionalFields, DropdownSelectedLookupListId, "");
                    // Resets the filter mode to its first option, None, which clears the view
                    // dropdown, because its view IDs belonged to the previously chosen list.
                    ResetFilterOptions(0);
                    pnlDepend.Enabled = cbDepend.Checked;
                    // With a list context, the trigger choices are columns of the current list.
                    // Editing a site column, which has no list, uses the group-and-column pair
                    // built from the web's available fields instead.
                    if (cbDepend.Checked)
                    {
                        BindColumnList(ddlFilter, web, DropdownSelectedLookupListId, FieldTypes.WithoutHidden | FieldTypes.HideReadOnly);
                        if (SPContext.Current.List != null)
                        {
                            BindColumnList(ddlTrigger, SPContext.Current.Web, SPContext.Current.List.ID, FieldTypes.WithoutHidden | FieldTypes.HideReadOnly | FieldTypes.Trigger);
                        }
                        else
                        {
                            BindTriggerColumnGroupAndTrigger();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the selected column and keeps a selection at the same position, or on the new
        /// last item. Example: three items with index 2 selected; after removal the count is 2, so
        /// index 1 is selected.
        /// </summary>
        void btnRemove_Click(object sender, EventArgs e)
        {
            if (HasError)
            {
                return;
            }
            ListItem selItem = lbShowOtherColumns.SelectedItem;
            if (selItem != null)
            {
                int selIndex = lbShowOtherColumns.Items.IndexOf(selItem);
                lbShowOtherColumns.Items.Remove(selItem);
                if (lbShowOtherColumns.Items.Count > 0)
                {
                    if (lbShowOtherColumns.Items.Count <= selIndex)
                    {
                        selIndex = lbShowOtherColumns.Items.Count - 1;
                    }
                    lbShowOtherColumns.ClearSelection();
                    lbShowOtherColumns.Items[selIndex].Selected = true;
                }
            }
        }

        /// <summary>
        /// Moves the selected column one place down by removing it and inserting it again at index
        /// + 1. The last item does not move.
        /// </summary>
        void btnDown_Click(object sender, EventArgs e)
        {
            if (HasError)
            {
                return;
            }
            ListItem selItem = lbShowOtherColumns.SelectedItem;
            if (selItem != null)
            {
                int selIndex = lbShowOtherColumns.Items.IndexOf(selItem);
                if (selIndex < lbShowOtherColumns.Items.Count - 1)
                {
                    lbShowOtherColumns.Items.Remove(selItem);
                    lbShowOtherColumns.Items.Insert(selIndex + 1, selItem);
                }
            }
        }

        /// <summary>
        /// A null selection is not found among the items, so IndexOf gives -1 and the guard skips
        /// the move, just as it does for the first item.
        /// </summary>
        void btnUp_Click(object sender, EventArgs e)
        {
            if (HasError)
            {
                return;
            }
            ListItem selItem = lbShowOtherColumns.SelectedItem;
            int selIndex = lbShowOtherColumns.Items.IndexOf(selItem);
            if (selIndex > 0)
            {
                lbShowOtherColumns.Items.Remove(selItem);
                lbShowOtherColumns.Items.Insert(selIndex - 1, selItem);
            }
        }

        /// <summary>
        /// ListItemCollection.Contains compares the text and value of the items, so a column that
        /// is already listed is not added a second time.
        /// </summary>
        void btnAdd_Click(object sender, EventArgs e)
        {
            if (HasError)
            {
                return;
            }
            //Add to selected options listbox
            ListItem item = ddlShowOtherColumns.SelectedItem;
            if (!lbShowOtherColumns.Items.Contains(item))
            {
                lbShowOtherColumns.Items.Add(item);
                lbShowOtherColumns.ClearSelection();
            }
        }

        /// <summary>
        /// Clearing the checkbox also empties the login and password fields. ClearData then empties
        /// every bound list, because the old bindings no longer fit the new access mode, and the
        /// user has to refresh the site URL to get them back.
        /// </summary>
        void cbUseWebService_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            pnlLogin.Visible = cb.Checked;
            if (!cb.Checked)
            {
                tbxLogin.Text = string.Empty;
                tbxPassword.Text = string.Empty;
            }
            ClearData();
        }

        /// <summary>
        /// Enabling the dependency binds the filter columns from the chosen source list and the
        /// trigger columns from the current list or from the site columns. Disabling it only
        /// disables the panel and keeps the selections; OnSaveChange ignores them when the box is
        /// clear.
        /// </summary>
        void cbDepend_CheckedChanged(object sender, EventArgs e)
        {
            if (HasError)
            {
                return;
            }
            CheckBox cb = sender as CheckBox;
            pnlDepend.Enabled = cb.Checked;
            if (cb.Checked)
            {
                using (SPSite selectedSite = new SPSite(CurrentSiteId))
                {
                    using (SPWeb web = selectedSite.OpenWeb(SelectedWebId))
                    {
                        BindColumnList(ddlFilter, web, DropdownSelectedLookupListId, FieldTypes.WithoutHidden | FieldTypes.HideReadOnly);
                        if (SPContext.Current.List != null)
                        {
                            BindColumnList(ddlTrigger, SPContext.Current.Web, SPContext.Current.List.ID, FieldTypes.WithoutHidden | FieldTypes.HideReadOnly | FieldTypes.Trigger);
                        }
                        else
                        {
                            BindTriggerColumnGroupAndTrigger();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the new list ID from the sender rather than from the field, then rebinds every
        /// control that depends on the source list. The filter mode is set back to None because the
        /// saved view belonged to the old list.
        /// </summary>
        void ddlList1_SelectedIndexChanged(object sender, EventArgs e)
        {
            DropDownList ddl = sender as DropDownList;

            if (HasError)
            {
                return;
            }
            using (SPSite selectedSite = new SPSite(CurrentSiteId))
            {
                using (SPWeb web = selectedSite.OpenWeb(SelectedWebId))
                {
                    PopulateShowFieldDropDown(ddlDisplayColumn, new Guid(ddl.SelectedValue), null);
                    BindColumnList(ddlFilter, web,
                        new Guid(ddl.SelectedValue), FieldTypes.WithoutHidden | FieldTypes.HideReadOnly);
                    BindColumnList(ddlShowOtherColumns, web,
                        new Guid(ddl.SelectedValue), FieldTypes.WithoutHidden | FieldTypes.HideReadOnly);
                    var id = DropdownSelectedLookupListId;
                    PopulateShowFieldDropDown(cblShowAdditionalFields, id, "");
                    ResetFilterOptions(0);
                }
            }
        }

        void rblFE_SelectedIndexChanged(object sender, EventArgs e)
        {
            RadioButtonList rbl = sender as RadioButtonList;
            SetFilterExpression(rbl);
        }

        /// <summary>
        /// "None" removes the dynamic controls from both placeholders. "ListView" adds the view
        /// dropdown only when the placeholder is empty, so calling it twice in one request does not
        /// create a second control with the same ID. Any other value changes nothing.
        /// </summary>
        void SetFilterExpression(RadioButtonList rbl)
        {
            switch (rbl.SelectedValue)
            {
                case "None":
                    {
                        phFE.Controls.Clear();
                        phLV.Controls.Clear();
                        return;
                    }
                case "ListView":
                    {
                        if (phLV.Controls.Count == 0)
                        {
                            AddListViewFilter();
                        }
                        return;
                    }
                default:
                    {
                        return;
                    }
            }
        }

        /// <summary>
        /// An index outside the items is set back to 0; for example index 5 with two options
        /// selects the first one. The selection is then applied at once through
        /// SetFilterExpression.
        /// </summary>
        void ResetFilterOptions(int index)
        {
            if (index < 0 || index >= rblFE.Items.Count)
            {
                index = 0;
            }
            rblFE.ClearSelection();
            rblFE.Items[index].Selected = true;
            SetFilterExpression(rblFE);
        }

        /// <summary>
        /// The dynamically created dropdown gets the fixed ID this.ID + "_ListViewFilter", so its
        /// posted value is restored on postback and OnSaveChange and InitializeWithField can find
        /// it with FindControl. It lists the views of the chosen source list in SelectedWebId,
        /// sorted by title, with the view ID as the value.
        /// </summary>
        void AddListViewFilter()
        {
            phLV.Controls.Clear();
            if (HasError)
            {
                return;
            }
            DropDownList ddlListViewFilter = new DropDownList();
            ddlListViewFilter.ID = this.ID + "_ListViewFilter";
            using (SPSite selectedSite = new SPSite(CurrentSiteId))
            {
                using (SPWeb web = selectedSite.OpenWeb(SelectedWebId))
                {
                    var lstViews = GetListViews(web, new Guid(ddlLookupFieldTargetList.SelectedValue));
                    lstViews.Sort((x, y) => x.Title.CompareTo(y.Title));
                    ddlListViewFilter.DataSource = lstViews;
                    ddlListViewFilter.DataTextField = "Title";
                    ddlListViewFilter.DataValueField = "ID";
                    ddlListViewFilter.DataBind();
                }
            }
            phLV.Controls.Add(ddlListViewFilter);
        }

        /// <summary>
        /// The input is a "#"-separated list of internal names; for example "Title#Created" yields
        /// two items in that order. Names missing from ddlShowOtherColumns are skipped, so that
        /// dropdown has to be bound first. Null or empty input returns before the list box is
        /// cleared.
        /// </summary>
        void BindListBoxShowOtherColumnsColumns(string values)
        {
            if (string.IsNullOrEmpty(values))
            {
                return;
            }
            lbShowOtherColumns.Items.Clear();
            string[] valueArr = values.Split(new[] { "#" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string value in valueArr)
            {
                ListItem li = ddlShowOtherColumns.Items.FindByValue(value);
                if (li != null)
                {
                    lbShowOtherColumns.Items.Add(li);
                }
            }
        }

        /// <summary>
        /// Lists are read by index, each inside its own try block, so a list that throws is logged
        /// and skipped instead of stopping the binding. Hidden lists are left out, and each value
        /// is the list ID as text.
        /// </summary>
        private void BindSourceList(DropDownList ddlList, SPWeb web)
        {
            var listsCollection = web.Lists;
            var items = new List<ListItem>();


            for (int i = 0; i < listsCollection.Count; i++)
            {
                try
                {
                    SPList list = listsCollection[i];
                    if (!list.Hidden)
                    {
                        items.Add(new ListItem(list.Title, list.ID.ToString()));
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.WriteToLog(ex);
                }
            }
            ddlList.Items.Clear();
            ddlList.Items.AddRange(items.ToArray());
        }

        /// <summary>
        /// Looks up the list by ID in the given web, keeps the fields that GetDisplayFields allows
        /// for the given flags, sorts them by title, and posts internal names.
        /// </summary>
        private void BindColumnList(DropDownList ddlColumn, SPWeb web, Guid listId, FieldTypes fieldTypes)
        {
            SPList list = web.Lists[listId];
            List<SPField> list2 = GetDisplayFields(list, fieldTypes);
            list2 = list2.OrderBy(x => x.Title).ToList();
            ddlColumn.DataSource = list2;
            ddlColumn.DataTextField = "Title";
            ddlColumn.DataValueField = "InternalName";
            ddlColumn.DataBind();
        }

        /// <summary>
        /// Rebuilds the filter-mode options with None selected. Their values are the fixed strings
        /// that SetFilterExpression and OnSaveChange switch on.
        /// </summary>
        void BindRblFE(RadioButtonList rbl)
        {
            rbl.Items.Clear();
            rbl.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("None"), "None"));
            rbl.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("ListView"), "ListView"));
            rbl.Items[0].Selected = true;
        }

        /// <summary>
        /// Personal and hidden views are left out, so only shared, visible views can be chosen as a
        /// filter.
        /// </summary>
        List<SPView> GetListViews(SPWeb web, Guid listId)
        {
            List<SPView> list = new List<SPView>();
            SPList spList = web.Lists[listId];
            list = spList.Views.Cast<SPView>().Where(x => !x.Hidden && !x.PersonalView).ToList();
            return list;
        }

        /// <summary>
        /// Each FieldTypes flag is tested with a bitwise AND, so the flags combine. The field being
        /// edited is always skipped when it is known, so a column cannot be offered as its own
        /// filter or extra column. With NoRecursion, fields whose parent chain leads back to it are
        /// skipped as well.
        /// </summary>
        List<SPField> GetDisplayFields(SPList list, FieldTypes fieldTypes)
        {
            List<SPField> ret = new List<SPField>();
            foreach (SPField field in list.Fields)
            {
                if (fldPriradorLookupSelector != null && (field.Id == fldPriradorLookupSelector.Id || ((fieldTypes & FieldTypes.NoRecursion) == FieldTypes.NoRecursion && FixRecursion(field))))
                {
                    continue;
                }
                // Fields with an empty title and the attachments field are always skipped,
                // whatever flags are set.
                if (string.IsNullOrEmpty(field.Title) || field.Type == SPFieldType.Attachments)
                {
                    continue;
                }
                bool bAdd = true;
                // HideReadOnly drops read-only fields but keeps calculated fields and the field
                // whose internal name is "id" in any letter case.
                if ((fieldTypes & FieldTypes.HideReadOnly) == FieldTypes.HideReadOnly)
                {
                    if (field.ReadOnlyField && field.Type != SPFieldType.Calculated)
                        if (!field.InternalName.ToLower().Equals("id"))
                            bAdd = false;
                }
                // WithoutHidden drops hidden fields, again keeping the "id" field.
                if ((fieldTypes & FieldTypes.WithoutHidden) == FieldTypes.WithoutHidden)
                {
                    if (field.Hidden)
                        if (!field.InternalName.ToLower().Equals("id"))
                            bAdd = false;
                }
                // SimpleOnly keeps text, counter, date, number, computed fields with EnableLookup,
                // and calculated fields whose output type is text, the same set
                // PopulateShowFieldDropDown uses for lists that are not external.
                if ((fieldTypes & FieldTypes.SimpleOnly) == FieldTypes.SimpleOnly)
                {
                    if (field.Type != SPFieldType.Text &&
                        field.Type != SPFieldType.Counter &&
                        field.Type != SPFieldType.DateTime &&
                        field.Type != SPFieldType.Number &&
                        !(field.Type == SPFieldType.Computed && ((SPFieldComputed)field).EnableLookup) &&
                        !(field.Type == SPFieldType.Calculated && ((SPFieldCalculated)field).OutputType == SPFieldType.Text))
                    {
                        bAdd = false;
                    }
                }
                if (bAdd)
                {
                    ret.Add(field);
                }
            }
            return ret;
        }

        /// <summary>
        /// Empties every bound list and the selected-columns box and puts the filter mode back on
        /// its first option. Until the site is refreshed, the source-list dropdown has no items,
        /// and DropdownSelectedLookupListId returns Guid.Empty.
        /// </summary>
        private void ClearData()
        {
            ddlLookupFieldTargetList.Items.Clear();
            ddlDisplayColumn.Items.Clear();
            ddlFilter.Items.Clear();
            ddlTrigger.Items.Clear();
            ddlShowOtherColumns.Items.Clear();
            lbShowOtherColumns.ClearSelection();
            lbShowOtherColumns.Items.Clear();
            rblFE.ClearSelection();
            rblFE.Items[0].Selected = true;
        }

        /// <summary>
        /// When b is true, the localized text is formatted with the URL as its first argument and
        /// shown. When b is false, the label is hidden and siteUrl is not used.
        /// </summary>
        void ShowError(bool b , string siteUrl)
        {
            if (b)
            {
                lblError.Visible = true;
                lblError.Text = String.Format(ResourceHelper.GetLocalizedString("InvalidSiteUrl"), siteUrl);
            }
            else
            {
                lblError.Visible = false;
            }
        }
        /// <summary>
        /// Follows the chain of parent columns, starting at the given field, and returns true once
        /// it reaches the field being edited. Each step needs a field of this type with
        /// enableRelationship true; the next field is then looked up by parentColumnTitle in the
        /// current list. Example: A has parent B and B has parent the edited column, so the walk
        /// goes A, B, edited and returns true. The walk stops when a field is of another type, has
        /// the relationship off, or the lookup throws.
        /// </summary>
        bool FixRecursion(SPField field)
        {
            bool hasRecursion = true;
            bool ret = false;
            PriradorLookupSelector fld = field as PriradorLookupSelector;
            while (hasRecursion)
            {
                if (fld != null)
                {
                    if(fld.Id == fldPriradorLookupSelector.Id)
                    {
                        hasRecursion = false;
                        ret = true;
                    }
                    
                    if (bool.Parse(fld.enableRelationship))
                    {
                        try
                        {
                            fld = SPContext.Current.List.Fields[fld.parentColumnTitle] as PriradorLookupSelector;
                        }
                        catch
                        {
                            hasRecursion = false;
                        }
                    }
                    else
                        hasRecursion = false;
                }
                else
                    hasRecursion = false;

            }
            return ret;
        }

        /// <summary>
        /// When the typed URL contains the site collection URL, that part is removed so that
        /// OpenWeb receives a relative path; for example "&lt;site&gt;/sub" becomes "/sub".
        /// requireExactUrl is false, so the URL does not have to match a web exactly. A URL that no
        /// web matches makes this throw, and btnRefreshSiteUrl_Click catches that.
        /// </summary>
        Guid GetWebId(string siteUrl)
        {
            Guid webId = Guid.Empty;
            if (siteUrl.Contains(SPContext.Current.Site.Url))
                siteUrl = siteUrl.Replace(SPContext.Current.Site.Url, "");

            using (SPWeb web = SPContext.Current.Site.OpenWeb(siteUrl, false))
            {
                webId = web.ID;
            }
            return webId;            
        }

        /// <summary>
        /// Fills any list control with the columns that can be shown from the target list in
        /// SelectedWebId, after clearing it. Hidden fields and the excluded internal names are
        /// skipped. The item whose internal name equals strSelectedField is marked selected, and
        /// null selects nothing.
        /// </summary>
        private void PopulateShowFieldDropDown(ListControl showField, Guid lookupToListId, string strSelectedField, string[] excludedShowFields)
        {
            showField.Items.Clear();
            using (SPSite selectedSite = new SPSite(CurrentSiteId))
            {
                using (SPWeb web = selectedSite.OpenWeb(SelectedWebId))
                {
                    SPList lookupToList = web.Lists[lookupToListId];
                    foreach (SPField field in lookupToList.Fields)
                    {
                        if (field.Hidden)
                        {
                            continue;
                        }
                        if (excludedShowFields != null && Array.IndexOf(excludedShowFields, field.InternalName) >= 0)
                        {
                            continue;
                        }
                        // For a list with an external data source, every field is offered except
                        // those whose internal name starts with "bdil" (compared ordinally) or
                        // equals "BdcIdentity". Other lists only offer the simple field types.
                        if (lookupToList.HasExternalDataSource)
                        {
                            if (!field.InternalName.StartsWith("bdil", StringComparison.Ordinal)
                                 && field.InternalName != "BdcIdentity")
                            {
                                AddFieldToDropDown(showField, field, strSelectedField, null);
                            }
                        }
                        else if (field.Type == SPFieldType.Text ||
                            field.Type == SPFieldType.Counter ||
                            field.Type == SPFieldType.DateTime ||
                            field.Type == SPFieldType.Number ||
                            (field.Type == SPFieldType.Computed && ((SPFieldComputed)field).EnableLookup) ||
                            (field.Type == SPFieldType.Calculated && ((SPFieldCalculated)field).OutputType == SPFieldType.Text))
                        {
                            AddFieldToDropDown(showField, field, strSelectedField, null);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Overload with no excluded fields.
        /// </summary>
        private void PopulateShowFieldDropDown(ListControl showField, Guid lookupTolistId,
           string strSelectedField)
        {
            PopulateShowFieldDropDown(showField, lookupTolistId, strSelectedField, null);
        }

        /// <summary>
        /// Only ticks the boxes whose value appears in the list; boxes that are already checked
        /// stay checked. A null or empty list does nothing.
        /// </summary>
        private void CheckSelectedAdditionalFields(List<string> showFieldNames)
        {
            if (showFieldNames == null || showFieldNames.Count == 0)
            {
                return;
            }
            foreach (ListItem li in cblShowAdditionalFields.Items)
            {
                if (showFieldNames.Contains(li.Value))
                {
                    li.Selected = true;
                }
            }
        }

        /// <summary>
        /// Throws ArgumentNullException for a null field and also for a dependent lookup. Otherwise
        /// it returns the "#"-separated showAdditionalFields as a list, with empty entries removed.
        /// </summary>
        private List<String> GetDependentLookupShowFields(PriradorLookupSelector primaryLookupField)
        {
            if (primaryLookupField == null || primaryLookupField.IsDependentLookup)
            {
                throw new ArgumentNullException();
            }

            //Get additional secondary LookupField names
            string[] fieldNames = primaryLookupField.showAdditionalFields.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);

            List<String> showFieldNames = new List<String>(fieldNames);
            return showFieldNames;
        }


        /// <summary>
        /// The text is the title, then the authoring info, then the extra text, trimmed; for
        /// example title "Amount" with empty authoring info gives "Amount". Only CheckBoxList items
        /// have their text HTML-encoded. The value is always the internal name.
        /// </summary>
        private void AddFieldToDropDown(ListControl showField, SPField field, string strSelectedField, string extraText)
        {
            var li = new ListItem();
            li.Text = field.Title + " " + field.AuthoringInfo + " ";
            if (!string.IsNullOrEmpty(extraText))
            {
                li.Text = li.Text + extraText;
            }
            li.Text = li.Text.Trim();
            if (showField is CheckBoxList)
            {
                li.Text = SPHttpUtility.HtmlEncode(li.Text);
            }
            li.Value = field.InternalName;
            if (field.InternalName == strSelectedField)
            {
                li.Selected = true;
            }
            showField.Items.Add(li);
        }

        /// <summary>
        /// Builds the group dropdown from the web's available fields that have a group other than
        /// "_Hidden". The query is reduced with DistinctBy on Group and sorted by group, and each
        /// item posts the internal name of one field of that group. The trigger to preselect is the
        /// edited field's parentColumnInternalName, or else the field behind the first group. Its
        /// group is selected by text, and then the trigger dropdown is filled with that group's
        /// fields and the trigger is selected by internal name.
        /// </summary>
        private void BindTriggerColumnGroupAndTrigger()
        {
            var groups = SPContext.Current.Web.AvailableFields
                        .Cast<SPField>().Where(x => !string.IsNullOrEmpty(x.Group) && !IsInHiddenGroup(x.Group))
                        .DistinctBy(x => x.Group).OrderBy(x => x.Group);
            ddlTriggerColumnGroup.DataSource = groups;
            ddlTriggerColumnGroup.DataTextField = "Group";
            ddlTriggerColumnGroup.DataValueField = "InternalName";
            ddlTriggerColumnGroup.DataBind();
            // groups is a deferred query, so ToList runs it again over AvailableFields.
            var triggerInternalName = fldPriradorLookupSelector != null && !string.IsNullOrEmpty(fldPriradorLookupSelector.parentColumnInternalName) ? fldPriradorLookupSelector.parentColumnInternalName : groups.ToList()[0].InternalName;
            var parentTrigger = SPContext.Current.Web.AvailableFields.Cast<SPField>().First(x => x.InternalName.Equals(triggerInternalName));
            WebHelper.SelectListControlItem(ddlTriggerColumnGroup, parentTrigger.Group, TextValueEnum.Text);
            var filteretFields = SPContext.Current.Web.AvailableFields.Cast<SPField>().Where(x => ddlTriggerColumnGroup.SelectedItem.Text.Equals(x.Group));
            ddlTrigger.DataSource = filteretFields;
            ddlTrigger.DataTextField = "Title";
            ddlTrigger.DataValueField = "InternalName";
            ddlTrigger.DataBind();
            WebHelper.SelectListControlItem(ddlTrigger, parentTrigger.InternalName, TextValueEnum.Value);
        }
        #endregion

        #region IFieldEditor Members

        /// <summary>
        /// The work happens only on the first load. Order matters here: the source list has to be
        /// bound and selected before anything that reads DropdownSelectedLookupListId,
        /// ddlShowOtherColumns before the saved column order is restored, and the filter options
        /// before feType is selected.
        /// </summary>
        public void InitializeWithField(SPField field)
        {
            fldPriradorLookupSelector = field as PriradorLookupSelector;
            if (IsFirstLoad)
            {
                IsFirstLoad = false;
                // The trigger-group controls are shown only when there is no list context, which
                // means a site column is being edited.
                ddlTriggerColumnGroup.Visible = (SPContext.Current.List == null);
                lblTriggerColumnGroup.Visible = ddlTriggerColumnGroup.Visible;
                if (field == null)
                {
                    // A new column starts on the current web, its first visible list, the None
                    // filter mode and no dependency.
                    tbxSiteUrl.Text = SPContext.Current.Web.Url;
                    SelectedWebId = SPContext.Current.Web.ID;
                    using (SPSite selectedSite = new SPSite(CurrentSiteId))
                    {
                        using (SPWeb web = selectedSite.OpenWeb(SelectedWebId))
                        {
                            BindSourceList(ddlLookupFieldTargetList, web);
                            ddlLookupFieldTargetList.SelectedIndex = 0;
                            PopulateShowFieldDropDown(ddlDisplayColumn, DropdownSelectedLookupListId, null);
                            cbAllowMultiplevalues.Checked = false;
                            cbRmvDplItems.Checked = false;
                            PopulateShowFieldDropDown(cblShowAdditionalFields, DropdownSelectedLookupListId, null);
                            BindColumnList(ddlShowOtherColumns, web, DropdownSelectedLookupListId, FieldTypes.WithoutHidden | FieldTypes.HideReadOnly);
                            BindRblFE(rblFE);
                            cbDepend.Checked = false;
                            pnlDepend.Enabled = false;
                        }
                    }
                }
                else
                {
                    // An existing column reopens its stored web, and its URL is shown through
                    // GetWebUrlById, which returns null when the web cannot be read.
                    SelectedWebId = fldPriradorLookupSelector.LookupWebId;
                    tbxSiteUrl.Text = GetWebUrlById(SelectedWebId);
                    using (SPSite selectedSite = new SPSite(CurrentSiteId))
                    {
                        using (SPWeb web = selectedSite.OpenWeb(SelectedWebId))
                        {
                            BindSourceList(ddlLookupFieldTargetList, web);
                            WebHelper.SelectListControlItem(ddlLookupFieldTargetList, fldPriradorLookupSelector.LookupList, TextValueEnum.Value);
                            PopulateShowFieldDropDown(ddlDisplayColumn, DropdownSelectedLookupListId, fldPriradorLookupSelector.LookupField);
                            cbAllowMultiplevalues.Checked = fldPriradorLookupSelector.AllowMultipleValues;
                            bool isSelected = false;
                            // TryParse leaves isSelected false when the stored text is missing or
                            // is not a boolean.
                            bool.TryParse(fldPriradorLookupSelector.rmvDplItems, out isSelected);
                            cbRmvDplItems.Checked = isSelected;
                            PopulateShowFieldDropDown(cblShowAdditionalFields, DropdownSelectedLookupListId, "");
                            List<string> showFieldNames = new List<string>(fldPriradorLookupSelector.showAdditionalFields.Split(new[] { "#" }, StringSplitOptions.RemoveEmptyEntries));
                            CheckSelectedAdditionalFields(showFieldNames);
                            BindColumnList(ddlShowOtherColumns, web, DropdownSelectedLookupListId, FieldTypes.WithoutHidden | FieldTypes.HideReadOnly);
                            BindListBoxShowOtherColumnsColumns(fldPriradorLookupSelector.showOtherColumns);
                            BindRblFE(rblFE);
                            WebHelper.SelectListControlItem(rblFE, fldPriradorLookupSelector.feType, TextValueEnum.Value);

                            // When the stored mode is ListView, the view dropdown is created at
                            // once so that the stored view ID can be selected in it; OnLoad then
                            // finds it present and does not add it again.
                            switch (rblFE.SelectedValue)
                            {
                                case "ListView":
                                    {
                                        AddListViewFilter();
                                        DropDownList ddlViews = phLV.FindControl(this.ID + "_ListViewFilter") as DropDownList;
                                        WebHelper.SelectListControlItem(ddlViews, fldPriradorLookupSelector.feListView, TextValueEnum.Value);
                                        break;
                                    }
                                default:
                                    {
                                        break;
                                    }
                            }

                            // The stored dependency flag goes through bool.Parse, so it must be
                            // the text "True" or "False" in any letter case.
                            cbDepend.Checked = bool.Parse(fldPriradorLookupSelector.enableRelationship);
                            pnlDepend.Enabled = cbDepend.Checked;
                            if (cbDepend.Checked)
                            {
                                BindColumnList(ddlFilter, web, DropdownSelectedLookupListId, FieldTypes.WithoutHidden | FieldTypes.HideReadOnly);
                                WebHelper.SelectListControlItem(ddlFilter, fldPriradorLookupSelector.filterColumn, TextValueEnum.Value);
                                if (SPContext.Current.List != null)
                                {
                                    BindColumnList(ddlTrigger, SPContext.Current.Web, SPContext.Current.List.ID, FieldTypes.WithoutHidden | FieldTypes.HideReadOnly | FieldTypes.Trigger);
                                    WebHelper.SelectListControlItem(ddlTrigger, fldPriradorLookupSelector.parentColumnInternalName, TextValueEnum.Value);
                                }
                                else
                                {
                                    BindTriggerColumnGroupAndTrigger();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The parameter hides the property with the same name, so the web opened is always the
        /// argument. CatchAccessDeniedException is switched off, so a denied read throws into the
        /// catch block instead of being handled by SharePoint, and it is restored in finally. On
        /// failure the error is logged and null is returned.
        /// </summary>
        private string GetWebUrlById(Guid SelectedWebId)
        {
            string webUrl = null;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite selectedSite = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = selectedSite.OpenWeb(SelectedWebId))
                    {
                        bool prevState = SPSecurity.CatchAccessDeniedException;
                        SPSecurity.CatchAccessDeniedException = false;
                        try
                        {
                            webUrl = web.Url;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteToLog(ex);
                        }

                        finally
                        {
                            SPSecurity.CatchAccessDeniedException = prevState;
                        }
                    }
                }
            });

            return webUrl;
        }

        /// <summary>
        /// Runs under elevated privileges and copies the control state into the field. Booleans are
        /// stored as their ToString text, which the load path reads back with bool.Parse and
        /// bool.TryParse. Login and password are stored only while the web-service box is checked,
        /// and are empty otherwise.
        /// </summary>
        public void OnSaveChange(SPField field, bool bNewField)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite selectedSite = new SPSite(CurrentSiteId))
                {
                    using (SPWeb web = selectedSite.OpenWeb(SelectedWebId))
                    {
                        PriradorLookupSelector vls = (PriradorLookupSelector)field;
                        vls.IsNew = bNewField;

                        vls.useWebService = cbUseWebService.Checked.ToString();
                        vls.userLogin = cbUseWebService.Checked ? tbxLogin.Text : string.Empty;
                        vls.userPassword = cbUseWebService.Checked ? tbxPassword.Text : string.Empty;

                        vls.isMultivalue = cbAllowMultiplevalues.Checked.ToString();
                        vls.rmvDplItems = cbRmvDplItems.Checked.ToString();

                        // The selected-columns box is joined in its current order with "#". Items
                        // Title and Created give "Title#Created", the format
                        // BindListBoxShowOtherColumnsColumns splits on load.
                        string showOtherColumns = string.Join("#", lbShowOtherColumns.Items.Cast<ListItem>().Select(li => li.Value).ToArray());
                        vls.showOtherColumns = showOtherColumns;

                        // Only the ticked extra fields are saved, joined with "#".
                        string showAdditionalFields = string.Join("#", cblShowAdditionalFields.Items.Cast<ListItem>().Where(li => li.Selected).Select(x => x.Value).ToArray());
                        vls.showAdditionalFields = showAdditionalFields;

                        // For ListView the view ID is read from the dynamic dropdown that OnLoad
                        // re-created on this postback. Any other value leaves feType and
                        // feListView as they were.
                        switch (rblFE.SelectedItem.Value)
                        {
                            case "None":
                                vls.feType = "None";
                                break;
                            case "ListView":
                                vls.feType = "ListView";
                                DropDownList ddlListViewFilter = phLV.FindControl(this.ID + "_ListViewFilter") as DropDownList;
                                vls.feListView = ddlListViewFilter.SelectedValue;
                                break;
                        }

                        // With the dependency off, the filter and parent-column properties are
                        // saved as empty strings. The parent title is saved too, because
                        // FixRecursion looks parents up by title.
                        vls.enableRelationship = cbDepend.Checked.ToString();
                        vls.filterColumn = cbDepend.Checked ? ddlFilter.SelectedValue : string.Empty;
                        vls.parentColumnInternalName = cbDepend.Checked ? ddlTrigger.SelectedValue : string.Empty;
                        vls.parentColumnTitle = cbDepend.Checked ? ddlTrigger.SelectedItem.Text : string.Empty;

                        vls.LookupField = ddlDisplayColumn.SelectedValue;
                        vls.LookupList = ddlLookupFieldTargetList.SelectedValue;

                        // SetFieldAttributeValue is reached through reflection on the base type
                        // and sets the "List" and "WebId" attributes to the chosen list and web.
                        MethodInfo mi = vls.GetType().BaseType.GetMethod("SetFieldAttributeValue",
                                                                      BindingFlags.Instance | BindingFlags.NonPublic);
                        mi.Invoke(vls, new object[] { "List", ddlLookupFieldTargetList.SelectedValue });
                        mi.Invoke(vls, new object[] { "WebId", SelectedWebId.ToString() });

                        bool isMulti = bool.Parse(vls.isMultivalue);

                        // Preserve the original value
                        mi = vls.GetType().BaseType.GetMethod("SetFieldAttributeValue",
                                                                      BindingFlags.Instance | BindingFlags.NonPublic);
                        // As in btnConvert_Click, "Mult" is set through SetFieldBoolValue, and the
                        // Type attribute is set to the class name that matches the multi-value
                        // setting.
                        Type type = vls.GetType();
                        mi = type.GetMethod("SetFieldBoolValue", BindingFlags.Instance | BindingFlags.NonPublic);
                        mi.Invoke(vls, new object[] { "Mult", isMulti });
                        vls.AllowMultipleValues = isMulti;

                        mi = type.GetMethod("SetFieldAttributeValue", BindingFlags.Instance | BindingFlags.NonPublic);
                        var fieldType = (isMulti) ? typeof(PriradorLookupSelectorMulti).Name : typeof(PriradorLookupSelector).Name;
                        mi.Invoke(vls, new object[] { "Type", fieldType });
                    }
                }
            });
        }
        #endregion

        /// <summary>
        /// Stores the web-service checkbox state in ViewState under "UseWebService" just before
        /// rendering.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            ViewState["UseWebService"] = cbUseWebService.Checked;
        }
    }
}
