/*
 * Edits the form-extender settings of one list column, taking ListId, Id and FieldId from the
 * query string. On first load OnLoad fills the field, autocomplete, validator and group controls
 * and rebinds the four filter builders to blank expressions. Only then does LoadFieldSettings
 * select stored or default values in those filled controls. On postback the radio handlers toggle
 * pickers, while choosing another field redirects. Saving checks widths, joins selected groups and
 * resolved user keys with ValueSeparator, and updates or creates the item through
 * FormExtenderHelper; a created item also gets the extender web part on the list forms.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System;
using System.Collections;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Prirador.SharePoint.FilterExpression;

namespace Prirador.SharePoint.FormExtender
{
    /// <summary>
    /// Settings page for one list column: tab, row and column widths, tooltip, date picker,
    /// validator, autocomplete source, and view/new/edit visibility by group, user and filter.
    /// Settings are stored in an item of the settings list.
    /// </summary>
    [CLSCompliant(false)]
    public class VFEEditFieldSettingsControl : UserControl
    {
        protected DropDownList ddlListFields;
        /// <summary>
        /// Shows the stored order within the tab. Save parses this text, so a blank label is saved
        /// as 0 rather than 1.
        /// </summary>
        protected Literal ltFieldOrder;
        protected TextBox tbRowIndexInTab;
        protected TextBox tbFieldTooltip;
        protected CheckBox cbReplaceDatePicker;        
        protected CheckBox cbShowOnlyAllowedItems;
        protected RadioButton rbThisField;
        protected RadioButton rbUseOtherField;
        /// <summary>
        /// Each form's choice pairs with one error label, one group checklist and one people
        /// picker. The view and edit choices also pair with a CAML filter area.
        /// </summary>
        protected RadioButtonList rblVFSec;
        protected RadioButtonList rblNFSec;
        protected RadioButtonList rblEFSec;
        /// <summary>
        /// Save shows these when a form set to "2" has neither a group nor a resolved user. The
        /// radio and dropdown change handlers hide them again.
        /// </summary>
        protected Label lbVErrorMessage;
        protected Label lbNErrorMessage;
        protected Label lbEErrorMessage;

        /// <summary>
        /// Autocomplete mode: save turns autocomplete on for any value but "0" and autosuggestion
        /// on only for "2". LoadFieldSettings maps the stored flags back the same way.
        /// </summary>
        protected RadioButtonList rblACSettings;
        /// <summary>
        /// Values are validator IDs as text, and "0" stands for no validator in both save and load.
        /// </summary>
        protected DropDownList ddlValidators;
        /// <summary>
        /// Source list and field for autocomplete. Save reads them only when rbThisField is not
        /// checked; otherwise it sends the current list and the selected field.
        /// </summary>
        protected DropDownList ddlACList;
        protected DropDownList ddlACField;

        protected Literal ltTabName;
        /// <summary>
        /// Holds the tab item's ID, while ltTabName shows its title. Save passes this ID as the tab
        /// argument.
        /// </summary>
        protected HiddenField hfTabName;
        
        protected Button btnSave;
        protected Button btnCancel;

        /// <summary>
        /// Save stores each picker's resolved entity keys, and load resolves the same keys again to
        /// refill the picker.
        /// </summary>
        protected PeopleEditor peViewUsers;
        protected PeopleEditor peNewUsers;
        protected PeopleEditor peEditUsers;

        /// <summary>
        /// Items use the group name as their value, so stored group strings are matched by name.
        /// </summary>
        protected CheckBoxList cblViewGroups;
        protected CheckBoxList cblNewGroups;
        protected CheckBoxList cblEditGroups;

        protected HtmlTableRow trNewForm;
        protected HtmlTableRow trEditForm;

        protected HtmlGenericControl divViewComment;
        protected HtmlGenericControl divNewComment;
        protected HtmlGenericControl divEditComment;

        /// <summary>
        /// Optional widths for the label and value columns. Each label is a message that
        /// ValidateColumnWidths shows when its width is the one missing.
        /// </summary>
        protected TextBox tbFieldLabelColumnWidth;
        protected Label lbFieldLabelColumnWidth;
        protected TextBox tbFieldValueColumnWidth;
        protected Label lbFieldValueColumnWidth;

        /// <summary>
        /// Shown only while the view form choice is "1" or "2"; save reads fvBuilder only in those
        /// cases.
        /// </summary>
        protected HtmlGenericControl divFVCaml;
        protected FilterExpressionBuilder fvBuilder;

        protected HtmlGenericControl divFECaml;
        protected FilterExpressionBuilder feBuilder;

        /// <summary>
        /// Client-side filter rows for the edit and new forms, which LoadFieldSettings hides for
        /// field types that take no client filter.
        /// </summary>
        protected HtmlTableRow trFEClientFilter;
        protected HtmlTableRow trFNClientFilter;
        protected HtmlGenericControl divFEClientFilter;
        protected FilterExpressionBuilder feClientBuilder;
        protected HtmlGenericControl divFNClientFilter;
        protected FilterExpressionBuilder fnClientBuilder;

        /// <summary>
        /// Separator for joining several group names or user keys into one stored string, for
        /// example groups "A" and "B" become "A^#~#^B". A name containing this sequence would split
        /// into wrong pieces when loaded, because loading splits on it with empty entries removed.
        /// </summary>
        private const string ValueSeparator = "^#~#^";

        /// <summary>
        /// A non-numeric Id makes int.Parse throw. The query string is read on every access rather
        /// than cached, and a positive value means the page edits that settings item.
        /// </summary>
        public int Id
        {
            get
            {
                // A missing Id gives -1, which the page treats as creating new settings.
                if (Request["Id"] != null)
                {
                    return int.Parse(Request["Id"]);
                }
                return -1;
            }
        }

        /// <summary>
        /// Used only when Id is not positive, to preselect the field. A value that is not a Guid
        /// makes the constructor throw.
        /// </summary>
        public Guid FieldId
        {
            get
            {
                if (Request["FieldId"] != null)
                {
                    return new Guid(Request["FieldId"]);
                }
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Every list lookup on this page indexes the web's lists with this value. Only
        /// LoadListFields tests it for Guid.Empty first.
        /// </summary>
        public Guid ListId
        {
            get
            {
                if (Request["ListId"] != null)
                {
                    return new Guid(Request["ListId"]);
                }
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Sets up the client filter providers, and on first load fills every list and then loads
        /// the stored settings.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Providers are set on every request, postbacks included, because the save step casts
            // them to read JSSource.
            feClientBuilder.Provider = new JSFilterExpressionProvider();
            fnClientBuilder.Provider = new JSFilterExpressionProvider();

            // Both width messages start hidden on every request. The save click is raised after
            // OnLoad, and it shows one again through ValidateColumnWidths when needed.
            lbFieldLabelColumnWidth.Visible = lbFieldValueColumnWidth.Visible = false;

            // Controls are filled only on first load. On postback the values come from view state,
            // so the user's edits are kept.
            if (!IsPostBack)
            {
                // The order matters. LoadAutocompleteLists selects the stored source list before
                // LoadAutocompleteFields reads that selection. InitFilterBuilders binds blank
                // expressions that LoadFieldSettings then replaces with stored filters.
                // LoadFieldSettings can only select values in lists already filled here.
                LoadListFields();
                LoadAutocompleteLists();
                LoadAutocompleteFields();
                LoadValidators();
                LoadGroups();
                InitFilterBuilders();
                LoadFieldSettings();

                // All three pickers take users only, accept typed names and may be left empty. An
                // empty picker therefore reaches save's own group-or-user check instead of failing
                // in the picker.
                peViewUsers.AllowEmpty = true;
                peViewUsers.SelectionSet = "User";
                peViewUsers.AllowTypeIn = true;
                peViewUsers.ValidatorEnabled = true;

                peEditUsers.AllowEmpty = true;
                peEditUsers.SelectionSet = "User";
                peEditUsers.AllowTypeIn = true;
                peEditUsers.ValidatorEnabled = true;

                peNewUsers.AllowEmpty = true;
                peNewUsers.SelectionSet = "User";
                peNewUsers.AllowTypeIn = true;
                peNewUsers.ValidatorEnabled = true;
            }
        }

        /// <summary>
        /// Wires the events. The visibility and autocomplete radios are hooked so that changing
        /// them enables or disables the related pickers.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            // Handlers are attached on every request, not only on first load, because ASP.NET
            // raises click and change events only to handlers present during that postback.
            base.OnInit(e);
            btnCancel.Click += btnCancel_Click;
            btnSave.Click += btnSave_Click;
            ddlListFields.SelectedIndexChanged += ddlListFields_SelectedValue;
            ddlACList.SelectedIndexChanged += ddlACList_SelectedValue;
            rbThisField.CheckedChanged += rbThisField_CheckedChanged;
            rbUseOtherField.CheckedChanged += rbUseOtherField_CheckedChanged;
            rblVFSec.SelectedIndexChanged += rblVFSec_SelectedIndexChanged;
            rblEFSec.SelectedIndexChanged += rblEFSec_SelectedIndexChanged;
            rblNFSec.SelectedIndexChanged += rblNFSec_SelectedIndexChanged;
        }

        /// <summary>
        /// Unlike the view and edit handlers, this one toggles only the pickers, because the new
        /// form has no CAML filter area.
        /// </summary>
        private void rblNFSec_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Hides an error from an earlier failed save, so it does not stay on screen after the
            // choice changes.
            lbNErrorMessage.Visible = false;
            // "0" and "1" do not use groups or users, so the pickers are disabled; "2" enables
            // them.
            if (rblNFSec.SelectedValue == "0" || rblNFSec.SelectedValue == "1")
            {
                cblNewGroups.Enabled = peNewUsers.Enabled = false;
            }
            else
            {
                cblNewGroups.Enabled = peNewUsers.Enabled = true;
            }
        }

        /// <summary>
        /// Mirrors rblVFSec_SelectedIndexChanged for the edit form's pickers, filter area and error
        /// label.
        /// </summary>
        private void rblEFSec_SelectedIndexChanged(object sender, EventArgs e)
        {
            lbEErrorMessage.Visible = false;
            if (rblEFSec.SelectedValue == "0" || rblEFSec.SelectedValue == "1")
            {
                cblEditGroups.Enabled = peEditUsers.Enabled = false;
            }
            else
            {
                cblEditGroups.Enabled = peEditUsers.Enabled = true;
            }

            // The filter builder is shown only for values that show the field ("1" or "2").
            if (rblEFSec.SelectedValue == "1" || rblEFSec.SelectedValue == "2")
            {
                divFECaml.Visible = true;
            }
            else
            {
                divFECaml.Visible = false;
            }
        }

        /// <summary>
        /// "0" turns the pickers off and hides divFVCaml, and "1" keeps the pickers off but shows
        /// it. "2" enables the pickers and shows it. Any other value enables the pickers and hides
        /// the filter.
        /// </summary>
        private void rblVFSec_SelectedIndexChanged(object sender, EventArgs e)
        {
            lbVErrorMessage.Visible = false;
            if (rblVFSec.SelectedValue == "0" || rblVFSec.SelectedValue == "1")
            {
                cblViewGroups.Enabled = peViewUsers.Enabled = false;
            }
            else
            {
                cblViewGroups.Enabled = peViewUsers.Enabled = true;
            }

            if (rblVFSec.SelectedValue == "1" || rblVFSec.SelectedValue == "2")
            {
                divFVCaml.Visible = true;
            }
            else
            {
                divFVCaml.Visible = false;
            }
        }

        /// <summary>
        /// The two source radios form a pair, so both handlers leave the same state: the source
        /// dropdowns are enabled exactly when "use other field" is chosen. All three error labels
        /// are hidden.
        /// </summary>
        private void rbUseOtherField_CheckedChanged(object sender, EventArgs e)
        {
            lbVErrorMessage.Visible = lbEErrorMessage.Visible = lbNErrorMessage.Visible = false;
            if (rbUseOtherField.Checked)
            {
                ddlACField.Enabled = ddlACList.Enabled = true;
            }
            else
            {
                ddlACField.Enabled = ddlACList.Enabled = false;
            }
        }

        private void rbThisField_CheckedChanged(object sender, EventArgs e)
        {
            lbVErrorMessage.Visible = lbEErrorMessage.Visible = lbNErrorMessage.Visible = false;
            if (rbThisField.Checked)
            {
                ddlACField.Enabled = ddlACList.Enabled = false;
            }
            else
            {
                ddlACField.Enabled = ddlACList.Enabled = true;
            }
        }

        /// <summary>
        /// Refills the field dropdown from the newly chosen list. The previous field selection is
        /// lost because the items are cleared first.
        /// </summary>
        private void ddlACList_SelectedValue(object sender, EventArgs e)
        {
            LoadAutocompleteFields();
            lbVErrorMessage.Visible = lbEErrorMessage.Visible = lbNErrorMessage.Visible = false;
        }

        private void ddlListFields_SelectedValue(object sender, EventArgs e)
        {
            // Changing the field reloads the page rather than updating it in place. A field that
            // already has a settings item opens that item by Id; otherwise the page opens in new
            // mode with FieldId.
            var camlId = FormExtenderHelper.GetFieldSettingsItemId(ListId.ToString(), ddlListFields.SelectedValue);
            // The target URL is built from the current web's URL, so the reloaded page stays under
            // the same web.
            var url = SPContext.Current.Web.Url;
            if (camlId > 0)
            {
                url = url + "/_layouts/15/PriradorFormExtender/VFEEditFieldSettings.aspx?ListId=" + ListId.ToString() + "&Id=" + camlId;
                // Passing true ends the response here, so nothing after the redirect runs.
                Response.Redirect(url, true);
                return;
            }
            url = url + "/_layouts/15/PriradorFormExtender/VFEEditFieldSettings.aspx?ListId=" + ListId.ToString() + "&FieldId=" + ddlListFields.SelectedValue;
            Response.Redirect(url, true);
        }

        /// <summary>
        /// Collects the form values, stops with an error label when a restricted form has no groups
        /// or users, stores the settings, and redirects.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            // Widths are checked before anything is read or saved, so an invalid pair leaves the
            // stored settings unchanged.
            if (!ValidateColumnWidths())
                return;

            // Used only for its URL, both as a save argument and for the final redirect.
            SPWeb spWeb = SPContext.Current.Web;
            string viewGroups = null, viewUsers = null;
            string newGroups = null, newUsers = null;
            string editGroups = null, editUsers = null;
            string acListName = null;
            int? validatorId = null;
            // Overwritten by the parsed order label further down, so this 1 never reaches the save
            // calls.
            int? fieldOrder = 1;

            SPField oField = null;

            // Throws when the field dropdown is empty, since the Guid constructor rejects an empty
            // string.
            var guid = new Guid(ddlListFields.SelectedValue);

            // The field is looked up in a freshly opened site and web. If the list has no field
            // with this ID, the exception is swallowed and oField stays null, which skips the
            // visibility and validator block below.
            using (SPSite spSite = new SPSite(SPContext.Current.Web.Url))
            {
                using (SPWeb spSiteWeb = spSite.OpenWeb())
                {
                    SPList spList = spSiteWeb.Lists[ListId];
                    try
                    {
                        oField = spList.Fields[guid];
                    }
                    catch { }
                }
            }

            if (oField != null)
            {
                // Each form's visibility value: "0" hides the field, "1" shows it to everyone
                // subject to the filter, and "2" limits it to the chosen groups and users as well
                // as the filter.
                if (rblVFSec.SelectedValue == "2")
                {
                    bool viewGroupExist = false;
                    viewGroups = "";
                    foreach (ListItem item in cblViewGroups.Items)
                    {
                        if (item.Selected)
                        {
                            viewGroups += item.Value + ValueSeparator;
                            viewGroupExist = true;
                        }
                    }
                    // Removes the trailing separator. For example "A^#~#^B^#~#^" becomes
                    // "A^#~#^B".
                    if (viewGroups.EndsWith(ValueSeparator))
                    {
                        viewGroups = viewGroups.Remove(viewGroups.LastIndexOf(ValueSeparator));
                    }

                    // viewUsers stays null when the picker has no entries. It becomes an empty
                    // string when there are entries but none of them resolved.
                    ArrayList viewUserList = peViewUsers.ResolvedEntities;
                    bool viewExistUser = false;
                    if (viewUserList != null && viewUserList.Count > 0)
                    {
                        viewUsers = "";
                        foreach (PickerEntity entity in viewUserList)
                        {
                            // Only resolved picker entries are stored. Text typed in that did not
                            // resolve is dropped.
                            if (entity.IsResolved)
                            {
                                viewUsers += entity.Key + ValueSeparator;
                                viewExistUser = true;
                            }
                        }
                        if (viewUsers.EndsWith(ValueSeparator))
                        {
                            viewUsers = viewUsers.Remove(viewUsers.LastIndexOf(ValueSeparator));
                        }
                    }
                    // A restricted form needs at least one group or one resolved user. Otherwise
                    // the save stops and the error label is shown.
                    if (!viewGroupExist && !viewExistUser)
                    {
                        lbVErrorMessage.Visible = true;
                        return;
                    }
                }

                // Starts as empty rather than null, but it is passed on only when the value is
                // "2"; in every other case null is passed.
                newGroups = "";
                // Same steps as the view form, run against the new form's checklist, picker and
                // error label.
                if (rblNFSec.SelectedValue == "2")
                {
                    bool newGroupExist = false;
                    foreach (ListItem item in cblNewGroups.Items)
                    {
                        if (item.Selected)
                        {
                            newGroups += item.Value + ValueSeparator;
                            newGroupExist = true;
                        }
                    }
                    if (newGroups.EndsWith(ValueSeparator))
                    {
                        newGroups = newGroups.Remove(newGroups.LastIndexOf(ValueSeparator));
                    }

                    ArrayList newUserList = peNewUsers.ResolvedEntities;
                    bool newExistUser = false;
                    if (newUserList != null && newUserList.Count > 0)
                    {
                        newUsers = "";
                        foreach (PickerEntity entity in newUserList)
                        {
                            if (entity.IsResolved)
                            {
                                newUsers += entity.Key + ValueSeparator;
                                newExistUser = true;
                            }
                        }
                        if (newUsers.EndsWith(ValueSeparator))
                        {
                            newUsers = newUsers.Remove(newUsers.LastIndexOf(ValueSeparator));
                        }
                    }
                    if (!newGroupExist && !newExistUser)
                    {
                        lbNErrorMessage.Visible = true;
                        return;
                    }
                }

                editGroups = "";
                // Same steps again for the edit form. Each form returns on its own error, so a
                // failing view check stops before the new and edit forms are read.
                if (rblEFSec.SelectedValue == "2")
                {
                    bool editGroupExist = false;
                    foreach (ListItem item in cblEditGroups.Items)
                    {
                        if (item.Selected)
                        {
                            editGroupExist = true;
                            editGroups += item.Value + ValueSeparator;
                        }
                    }
                    if (editGroups.EndsWith(ValueSeparator))
                    {
                        editGroups = editGroups.Remove(editGroups.LastIndexOf(ValueSeparator));
                    }

                    ArrayList editUserList = peEditUsers.ResolvedEntities;
                    bool editExistUser = false;
                    if (editUserList != null && editUserList.Count > 0)
                    {
                        editUsers = "";
                        foreach (PickerEntity entity in editUserList)
                        {
                            if (entity.IsResolved)
                            {
                                editUsers += entity.Key + ValueSeparator;
                                editExistUser = true;
                            }
                        }
                        if (editUsers.EndsWith(ValueSeparator))
                        {
                            editUsers = editUsers.Remove(editUsers.LastIndexOf(ValueSeparator));
                        }
                    }
                    if (!editGroupExist && !editExistUser)
                    {
                        lbEErrorMessage.Visible = true;
                        return;
                    }
                }

                // A validator is kept only for text, number, integer and plain (non-rich)
                // multi-line fields. For any other type validatorId stays null. Value "0" in the
                // list means no validator.
                if (oField.Type == SPFieldType.Text || oField.Type == SPFieldType.Number || oField.Type == SPFieldType.Integer || (oField is SPFieldMultiLineText && !((SPFieldMultiLineText)oField).RichText))
                {
                    // Any other value is the validator's ID as text, bound from the ID column by
                    // LoadValidators.
                    if (ddlValidators.SelectedValue != "0")
                    {
                        validatorId = int.Parse(ddlValidators.SelectedValue);
                    }
                }
            }

            int parseFieldOrder = 1;
            // TryParse writes 0 when it fails, so an empty order label gives 0, not the initial 1.
            int.TryParse(ltFieldOrder.Text, out parseFieldOrder);
            fieldOrder = parseFieldOrder;

            // Example: a row of " 3 " is trimmed to "3" and saved as 3, while "abc" or "-2" both
            // reach the save call as null.
            int intRowIndex = -1;
            int intLabelColmnWidth = -1;
            int intValueColmnWidth = -1;
            // An empty, unparsable, zero or negative row index or width ends up stored as null.
            int.TryParse(tbRowIndexInTab.Text.Trim(), out intRowIndex);
            int.TryParse(tbFieldLabelColumnWidth.Text.Trim(), out intLabelColmnWidth);
            int.TryParse(tbFieldValueColumnWidth.Text.Trim(), out intValueColmnWidth);

            string csFVCaml = String.Empty;
            // The view and edit filters are saved only when the form is shown ("1" or "2");
            // otherwise an empty string is stored.
            if (rblVFSec.SelectedValue == "1" || rblVFSec.SelectedValue == "2")
            {
                // Save is called before CamlSource is read, so the text taken is what the builder
                // holds after saving. The cast throws InvalidCastException if the builder's
                // provider is not a CamlFilterExpressionProvider.
                fvBuilder.Save();
                csFVCaml = ((CamlFilterExpressionProvider)fvBuilder.Provider).CamlSource;
            }

            string csFECaml = String.Empty;
            if (rblEFSec.SelectedValue == "1" || rblEFSec.SelectedValue == "2")
            {
                feBuilder.Save();
                csFECaml = ((CamlFilterExpressionProvider)feBuilder.Provider).CamlSource;
            }

            string csFEClientFilter = String.Empty;
            string csFNClientFilter = String.Empty;
            // Client-side filters are saved only for fields that are not required and not
            // calculated or computed. For other fields both are stored as empty strings.
            if (!oField.Required && oField.Type != SPFieldType.Calculated && oField.Type != SPFieldType.Computed)
            {
                feClientBuilder.Save();
                csFEClientFilter = ((JSFilterExpressionProvider)feClientBuilder.Provider).JSSource;
                fnClientBuilder.Save();
                csFNClientFilter = ((JSFilterExpressionProvider)fnClientBuilder.Provider).JSSource;
            }

            // A positive Id means an existing settings item is updated. Otherwise a new item is
            // created and the form web parts are added to the list's forms.
            if (Id > 0)
            {
                // Each form's shown flag is true for "1" or "2". Autocomplete is on for "1" or "2"
                // and autosuggestion only for "2". The source list and field are the current ones
                // when rbThisField is checked. Group and user strings are passed only for "2".
                // Example: view "1" passes shown true with null groups and users, which
                // LoadFieldSettings reads back as "1".
                FormExtenderHelper.UpdateFieldSettingsLarge(
                    Id,
                    hfTabName.Value,
                    tbFieldTooltip.Text,
                    cbReplaceDatePicker.Checked,
                    rblVFSec.SelectedValue == "1" || rblVFSec.SelectedValue == "2",
                    rblNFSec.SelectedValue == "1" || rblNFSec.SelectedValue == "2",
                    rblEFSec.SelectedValue == "1" || rblEFSec.SelectedValue == "2",
                    rblACSettings.SelectedValue != "0",
                    rblACSettings.SelectedValue == "2",
                    spWeb.Url,
                    rbThisField.Checked ? ListId.ToString() : ddlACList.SelectedValue,
                    rbThisField.Checked ? ddlListFields.SelectedValue : ddlACField.SelectedValue,
                    rblVFSec.SelectedValue == "2" ? viewGroups : null,
                    rblVFSec.SelectedValue == "2" ? viewUsers : null,
                    rblNFSec.SelectedValue == "2" ? newGroups : null,
                    rblNFSec.SelectedValue == "2" ? newUsers : null,
                    rblEFSec.SelectedValue == "2" ? editGroups : null,
                    rblEFSec.SelectedValue == "2" ? editUsers : null,
                    validatorId,
                    fieldOrder,
                    intRowIndex <= 0 ? null : new int?(intRowIndex),
                    cbShowOnlyAllowedItems.Checked,
                    intLabelColmnWidth <= 0 ? null : new int?(intLabelColmnWidth),
                    intValueColmnWidth <= 0 ? null : new int?(intValueColmnWidth),
                    csFVCaml,
                    csFECaml,
                    csFEClientFilter,
                    csFNClientFilter
                    );
            }
            else
            {
                // Creating an item also passes the list ID and the selected field's title and ID,
                // since an update addresses the existing item by Id instead.
                FormExtenderHelper.SaveFieldSettingsLarge(
                    ListId.ToString(),
                    ddlListFields.SelectedItem.Text,
                    ddlListFields.SelectedValue,
                    hfTabName.Value,
                    tbFieldTooltip.Text,
                    cbReplaceDatePicker.Checked,
                    rblVFSec.SelectedValue == "1" || rblVFSec.SelectedValue == "2",
                    rblNFSec.SelectedValue == "1" || rblNFSec.SelectedValue == "2",
                    rblEFSec.SelectedValue == "1" || rblEFSec.SelectedValue == "2",
                    rblACSettings.SelectedValue != "0",
                    rblACSettings.SelectedValue == "2",
                    spWeb.Url,
                    rbThisField.Checked ? ListId.ToString() : ddlACList.SelectedValue,
                    rbThisField.Checked ? ddlListFields.SelectedValue : ddlACField.SelectedValue,
                    rblVFSec.SelectedValue == "2" ? viewGroups : null,
                    rblVFSec.SelectedValue == "2" ? viewUsers : null,
                    rblNFSec.SelectedValue == "2" ? newGroups : null,
                    rblNFSec.SelectedValue == "2" ? newUsers : null,
                    rblEFSec.SelectedValue == "2" ? editGroups : null,
                    rblEFSec.SelectedValue == "2" ? editUsers : null,
                    validatorId,
                    fieldOrder,
                    intRowIndex <= 0 ? null : new int?(intRowIndex),
                    cbShowOnlyAllowedItems.Checked,
                    intLabelColmnWidth <= 0 ? null : new int?(intLabelColmnWidth),
                    intValueColmnWidth <= 0 ? null : new int?(intValueColmnWidth),
                    csFVCaml,
                    csFECaml,
                    csFEClientFilter,
                    csFNClientFilter
                    );
                // Web parts are added only when a new settings item is created, not on update.
                EnsureFormWebParts();
            }

            string tempurl = spWeb.Url;
            tempurl = tempurl + "/_layouts/15/PriradorFormExtender/VFESettings.aspx?ListId=" + ListId.ToString();
            // Returns to the list's settings page after saving.
            Response.Redirect(tempurl, true);
        }

        /// <summary>
        /// Gives all four filter builders an empty expression for the current list. Stored filters
        /// replace these later in LoadFieldSettings.
        /// </summary>
        private void InitFilterBuilders()
        {
            string listTitle = string.Empty;
            // The site and web are opened from the current context's IDs. Only the list title is
            // taken from them before both are disposed.
            using (SPSite spSite = new SPSite(SPContext.Current.Site.ID))
            {
                using (SPWeb spWeb = spSite.OpenWeb(SPContext.Current.Web.ID))
                {
                    try
                    {
                        SPList splst = spWeb.Lists[ListId];
                        listTitle = splst.Title;
                    }
                    catch (Exception ex)
                    {
                        TraceHelper.LogFormExtenderMessage(ex.ToString());
                    }
                }
            }
            fvBuilder.ClearNodeCollection();
            // Each builder is rebound to an empty expression for the current web and list. A list
            // that cannot be read leaves the title empty, and the error is logged.
            fvBuilder.DataSource = CamlFilterExpressionProvider.CreateExpressionPlace(SPContext.Current.Web.Url, listTitle) + ";";
            fvBuilder.DataBind();
            feBuilder.ClearNodeCollection();
            feBuilder.DataSource = CamlFilterExpressionProvider.CreateExpressionPlace(SPContext.Current.Web.Url, listTitle) + ";";
            feBuilder.DataBind();
            feClientBuilder.ClearNodeCollection();
            feClientBuilder.DataSource = JSFilterExpressionProvider.CreateExpressionPlace(SPContext.Current.Web.Url, listTitle) + ";";
            feClientBuilder.DataBind();
            fnClientBuilder.ClearNodeCollection();
            fnClientBuilder.DataSource = JSFilterExpressionProvider.CreateExpressionPlace(SPContext.Current.Web.Url, listTitle) + ";";
            fnClientBuilder.DataBind();
        }

        /// <summary>
        /// Returns false and shows the missing width's label when only one of the two widths is
        /// given while a row index is set.
        /// </summary>
        private bool ValidateColumnWidths()
        {
            bool isRes = true;
            int intRowIndex = -1;
            int intLabelColmnWidth = -1;
            int intValueColmnWidth = -1;
            // Parses the same three boxes that save parses later, under the same rule that an
            // empty or non-numeric entry counts as 0.
            int.TryParse(tbRowIndexInTab.Text.Trim(), out intRowIndex);
            int.TryParse(tbFieldLabelColumnWidth.Text.Trim(), out intLabelColmnWidth);
            int.TryParse(tbFieldValueColumnWidth.Text.Trim(), out intValueColmnWidth);
            // Widths must come in pairs only when a row index above zero is given. For example,
            // row 2 with label width 30 and no value width fails and shows the value width
            // message. With no row index, any widths pass.
            if (intRowIndex > 0)
            {
                if (intLabelColmnWidth > 0 && intValueColmnWidth <= 0)
                {
                    lbFieldValueColumnWidth.Visible = true;
                    isRes = false;
                }
                // The two tests cannot both pass, since each needs one width positive and the
                // other not. At most one message is shown.
                if (intValueColmnWidth > 0 && intLabelColmnWidth <= 0)
                {
                    lbFieldLabelColumnWidth.Visible = true;
                    isRes = false;
                }
            }
            return isRes;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Goes back to the list's settings page without touching the stored settings.
            SPWeb spWeb = SPContext.Current.Web;
            {
                string url = spWeb.Url;
                url = url + "/_layouts/15/PriradorFormExtender/VFESettings.aspx?ListId=" + ListId.ToString();
                Response.Redirect(url, true);
            }
        }

        /// <summary>
        /// Fills the field dropdown for the list in ListId. Nothing is loaded when ListId is empty
        /// or the list cannot be read.
        /// </summary>
        private void LoadListFields()
        {
            if (ListId != Guid.Empty)
            {
                using (SPSite spSite = new SPSite(SPContext.Current.Web.Url))
                {
                    using (SPWeb spSiteWeb = spSite.OpenWeb())
                    {
                        try
                        {
                            // If the list lookup throws, the catch leaves the dropdown as it was,
                            // because Clear runs only after the list is found.
                            SPList spList = spSiteWeb.Lists[ListId];

                            ddlListFields.Items.Clear();
                            foreach (SPField field in spList.Fields)
                            {
                                // Lists visible editable fields, plus visible read-only fields
                                // only when they are calculated.
                                if ((!field.Hidden && !field.ReadOnlyField) || (!field.Hidden && field.ReadOnlyField && field is SPFieldCalculated))
                                    ddlListFields.Items.Add(new ListItem(field.Title, field.Id.ToString()));
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        private void LoadAutocompleteLists()
        {
            // Every list of the current web is offered with its ID as the value, so selections and
            // stored values compare by list ID.
            ddlACList.Items.Clear();
            foreach (SPList spList in FormExtenderHelper.GetCurrentWebLists())
            {
                ddlACList.Items.Add(new ListItem(spList.Title, spList.ID.ToString()));
            }

            // In edit mode the stored source list is selected here, before OnLoad calls
            // LoadAutocompleteFields. The field dropdown is then filled from that list.
            if (Id > 0)
            {
                var lstVField = FormExtenderHelper.GetSettingsList();
                if (lstVField != null)
                {
                    var vField = lstVField.Items.GetItemById(Id);
                    if (vField != null && vField["VAutocompleteListId"] != null)
                    {
                        // The stored autocomplete list is selected only if it still exists in the
                        // current web.
                        if (ddlACList.Items.FindByValue(vField["VAutocompleteListId"].ToString()) != null)
                        {
                            ddlACList.SelectedValue = vField["VAutocompleteListId"].ToString();
                        }
                    }
                }
            }
        }

        private void LoadValidators()
        {
            // Binds the ID column as values and Title as text. Save turns the selected value back
            // into an int, and both save and load treat "0" as no validator.
            DataTable dataTable = FormExtenderHelper.LoadValidatorTable(true);
            ddlValidators.DataValueField = "ID";
            ddlValidators.DataTextField = "Title";
            ddlValidators.DataSource = dataTable;
            ddlValidators.DataBind();
        }

        /// <summary>
        /// Refills the autocomplete field dropdown from the selected source list. A list that
        /// cannot be read leaves it empty.
        /// </summary>
        private void LoadAutocompleteFields()
        {
            using (SPSite spSite = new SPSite(SPContext.Current.Web.Url))
            {
                using (SPWeb spSiteWeb = spSite.OpenWeb())
                {
                    // A dropdown with no items reports an empty SelectedValue, not null, so this
                    // test passes. The Guid constructor then throws inside the try, and the field
                    // dropdown is left empty.
                    if (ddlACList.SelectedValue != null)
                    {
                        ddlACField.Items.Clear();
                        try
                        {
                            // With no explicit selection a DropDownList reports its first item, so
                            // by default the fields come from the first list.
                            SPList spList = spSiteWeb.Lists[new Guid(ddlACList.SelectedValue)];
                            foreach (SPField field in spList.Fields)
                            {
                                // Only visible single-line text fields can be an autocomplete
                                // source.
                                if (!field.Hidden && field.Type == SPFieldType.Text)
                                {
                                    ddlACField.Items.Add(new ListItem(field.Title, field.Id.ToString()));
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills the three group checklists with the site collection groups from the root web.
        /// </summary>
        private void LoadGroups()
        {
            SPGroupCollection spGroups = SPContext.Current.Site.RootWeb.SiteGroups;

            // All three checklists are cleared and refilled with the same names in the same order,
            // so a stored name matches in each of them.
            cblNewGroups.Items.Clear();
            cblEditGroups.Items.Clear();
            cblViewGroups.Items.Clear();
            foreach (SPGroup group in spGroups)
            {
                // The group name is used as both the text and the value, so groups are stored and
                // matched by name.
                cblNewGroups.Items.Add(new ListItem(group.Name, group.Name));
                cblEditGroups.Items.Add(new ListItem(group.Name, group.Name));
                cblViewGroups.Items.Add(new ListItem(group.Name, group.Name));
            }
        }

        /// <summary>
        /// Loads the stored item when Id is positive, or sets defaults for the chosen field in new
        /// mode. It enables each option only for the field types it applies to.
        /// </summary>
        private void LoadFieldSettings()
        {
            // Both client filter rows start visible; a loaded field of a type without client
            // filters hides them further down.
            trFEClientFilter.Visible = trFNClientFilter.Visible = true;
            if (Id > 0)
            {
                var lstVField = FormExtenderHelper.GetSettingsList();
                if (lstVField != null)
                {
                    var vField = lstVField.Items.GetItemById(Id);
                    if (vField != null)
                    {
                        // The stored column is selected only if it is still in the dropdown.
                        // Otherwise the dropdown keeps its first entry, while fieldId still names
                        // the stored column.
                        var fieldId = vField["VFieldId"].ToString();
                        if (ddlListFields.Items.FindByValue(fieldId.ToString()) != null)
                        {
                            ddlListFields.SelectedValue = fieldId.ToString();
                        }

                        // VTabName holds the tab item's ID as text, so "12" loads tab item 12 and
                        // shows its Title. A non-numeric value or any lookup error is caught and
                        // leaves both tab controls blank.
                        if (vField["VTabName"] != null && vField["VTabName"].ToString().Length > 0)
                        {
                            try
                            {
                                var strTabName = vField["VTabName"].ToString();
                                var tabItem = FormExtenderHelper.GetTabItemById(int.Parse(strTabName));
                                if (tabItem != null && tabItem["Title"] != null)
                                {
                                    ltTabName.Text = tabItem["Title"].ToString();
                                    // The hidden field keeps the item's ID rather than its title,
                                    // because save passes hfTabName.Value back as the tab
                                    // argument.
                                    hfTabName.Value = tabItem["ID"].ToString();
                                }
                                else
                                {
                                    ltTabName.Text = String.Empty;
                                    hfTabName.Value = String.Empty;
                                }
                            }
                            catch
                            {
                                ltTabName.Text = String.Empty;
                                hfTabName.Value = String.Empty;
                            }
                        }

                        tbFieldTooltip.Text = vField["VTooltip"] != null ? vField["VTooltip"].ToString() : "";
                        SPField oField = null;
                        if (vField["VFieldOrderInTab"] != null)
                        {
                            // An order of "0" is shown blank.
                            ltFieldOrder.Text = (vField["VFieldOrderInTab"].ToString() == "0" ? "" : vField["VFieldOrderInTab"].ToString());
                        }

                        if (vField["VShowOnlyAllowedItems"] != null)
                        {
                            // bool.Parse accepts only "True" or "False" in any case and throws on
                            // anything else.
                            cbShowOnlyAllowedItems.Checked = bool.Parse(vField["VShowOnlyAllowedItems"].ToString());
                        }

                        // A missing row index loads as blank text, which save parses to 0 and
                        // stores as null again, so the value comes back unchanged.
                        if (vField["VRowIndexInTab"] != null)
                        {
                            tbRowIndexInTab.Text = vField["VRowIndexInTab"].ToString();
                        }
                        else
                        {
                            tbRowIndexInTab.Text = "";
                        }

                        if (vField["VFieldLabelColumnWidth"] != null)
                        {
                            tbFieldLabelColumnWidth.Text = vField["VFieldLabelColumnWidth"].ToString();
                        }
                        else
                        {
                            tbFieldLabelColumnWidth.Text = "";
                        }

                        if (vField["VFieldValueColumnWidth"] != null)
                        {
                            tbFieldValueColumnWidth.Text = vField["VFieldValueColumnWidth"].ToString();
                        }
                        else
                        {
                            tbFieldValueColumnWidth.Text = "";
                        }
                        // The field is resolved from the stored ID, not from the dropdown. If it
                        // is no longer in the list, oField stays null and every type-dependent
                        // setting below keeps its default. The CAML filters after that block still
                        // load.
                        using (SPSite spSite = new SPSite(SPContext.Current.Web.Url))
                        {
                            using (SPWeb spWeb = spSite.OpenWeb())
                            {
                                SPList splist = spWeb.Lists[ListId];
                                try
                                {
                                    oField = splist.Fields[new Guid(fieldId)];
                                }
                                catch { }
                            }
                        }

                        // The source list is selected again here. The field is chosen only if it
                        // is among the fields LoadAutocompleteFields loaded, and the stored value
                        // is compared with field IDs.
                        if (vField["VAutocompleteListId"] != null && ddlACList.Items.FindByValue(vField["VAutocompleteListId"].ToString()) != null)
                        {
                            ddlACList.SelectedValue = vField["VAutocompleteListId"].ToString();
                        }

                        if (vField["VAutocompleteFieldName"] != null && ddlACField.Items.FindByValue(vField["VAutocompleteFieldName"].ToString()) != null)
                        {
                            ddlACField.SelectedValue = vField["VAutocompleteFieldName"].ToString();
                        }

                        if (oField != null)
                        {
                            // The date picker option applies only to DateTime fields, and for
                            // those a missing stored value loads as unchecked.
                            if (oField.Type == SPFieldType.DateTime)
                            {
                                if (vField["VReplaceDatePicker"] != null)
                                {
                                    cbReplaceDatePicker.Enabled = true;
                                    cbReplaceDatePicker.Checked = (bool)vField["VReplaceDatePicker"];
                                }
                                else
                                {
                                    cbReplaceDatePicker.Enabled = true;
                                    cbReplaceDatePicker.Checked = false;
                                }
                            }
                            else
                            {
                                cbReplaceDatePicker.Checked = false;
                                cbReplaceDatePicker.Enabled = false;
                            }

                            // This is the same type test as the validator step in save, so a
                            // validator shows here only where save would also keep one.
                            if (oField.Type == SPFieldType.Text || oField.Type == SPFieldType.Number || oField.Type == SPFieldType.Integer || (oField is SPFieldMultiLineText && !((SPFieldMultiLineText)oField).RichText))
                            {
                                ddlValidators.Enabled = true;
                                if (vField["VValidatorId"] != null)
                                {
                                    // A stored validator ID that is no longer among the dropdown's
                                    // items leaves the dropdown on its default selection.
                                    var validatorId = (int)vField["VValidatorId"];
                                    string strValidatorId = validatorId.ToString();
                                    if (ddlValidators.Items.FindByValue(strValidatorId) != null)
                                    {
                                        ddlValidators.SelectedValue = strValidatorId;
                                    }
                                }
                            }
                            else
                            {
                                ddlValidators.Enabled = false;
                                ddlValidators.SelectedValue = "0";
                            }

                            // Example: VUseAutocomplete true with VUseAutosuggestion false loads
                            // as "1", and both true load as "2". Autocomplete false or missing
                            // loads as "0", whatever autosuggestion holds.
                            if (oField.Type == SPFieldType.Text)
                            {
                                rblACSettings.Enabled = rbThisField.Enabled = rbUseOtherField.Enabled = ddlACList.Enabled = ddlACField.Enabled = true;
                                if (vField["VUseAutocomplete"] != null && (bool)vField["VUseAutocomplete"])
                                {
                                    if (vField["VUseAutosuggestion"] != null && (bool)vField["VUseAutosuggestion"])
                                    {
                                        rblACSettings.SelectedValue = "2";
                                    }
                                    else
                                    {
                                        rblACSettings.SelectedValue = "1";
                                    }
                                }
                                else
                                {
                                    rblACSettings.SelectedValue = "0";
                                }
                                // The radio shows "this field" only when the stored source list
                                // and field equal the current list and the selected field.
                                if (ddlACList.SelectedValue == ListId.ToString() && ddlACField.SelectedValue == ddlListFields.SelectedValue)
                                {
                                    rbThisField.Checked = true;
                                    ddlACList.Enabled = ddlACField.Enabled = false;
                                }
                                else
                                {
                                    rbUseOtherField.Checked = true;
                                    ddlACList.Enabled = ddlACField.Enabled = true;
                                }
                            }
                            else
                            {
                                // Fields that are not Text get no autocomplete. The whole group is
                                // disabled and reset to "0", so save sends autocomplete off.
                                rblACSettings.Enabled = rbThisField.Enabled = rbUseOtherField.Enabled = ddlACList.Enabled = ddlACField.Enabled = false;
                                rblACSettings.SelectedValue = "0";
                            }
                            // Everything is reset to "shown to all" and disabled first; the stored
                            // values below then set each form's choice and enable the pickers
                            // where needed.
                            rblVFSec.SelectedValue = rblNFSec.SelectedValue = rblEFSec.SelectedValue = "1";
                            rblVFSec.Enabled = rblNFSec.Enabled = rblEFSec.Enabled = false;
                            cblViewGroups.Enabled = cblEditGroups.Enabled = cblNewGroups.Enabled = false;
                            peEditUsers.Enabled = peNewUsers.Enabled = peViewUsers.Enabled = false;

                            // The radios are enabled again straight away, leaving only the pickers
                            // disabled until a stored "2" enables them.
                            rblVFSec.Enabled = rblNFSec.Enabled = rblEFSec.Enabled = true;
                            // A missing VViewForm value counts as shown, not hidden.
                            if (vField["VViewForm"] != null && !(bool)vField["VViewForm"])
                            {
                                rblVFSec.SelectedValue = "0";
                                peViewUsers.Enabled = cblViewGroups.Enabled = false;
                                divFVCaml.Visible = false;
                            }
                            else
                            {
                                // Shown with no stored groups and no stored users loads as "1";
                                // either one present loads as "2".
                                if (vField["VViewAllowedGroups"] == null && vField["VViewAllowedUsers"] == null)
                                {
                                    rblVFSec.SelectedValue = "1";
                                    peViewUsers.Enabled = cblViewGroups.Enabled = false;
                                }
                                else
                                {
                                    rblVFSec.SelectedValue = "2";
                                    peViewUsers.Enabled = cblViewGroups.Enabled = true;
                                }
                                divFVCaml.Visible = true;
                            }

                            // The new form follows the same mapping but has no filter area. For
                            // example, VNewForm true with VNewAllowedUsers "k1" loads as "2" with
                            // the pickers enabled.
                            if (vField["VNewForm"] != null && !(bool)vField["VNewForm"])
                            {
                                rblNFSec.SelectedValue = "0";
                                peNewUsers.Enabled = cblNewGroups.Enabled = false;
                            }
                            else if (vField["VNewAllowedGroups"] == null && vField["VNewAllowedUsers"] == null)
                            {
                                rblNFSec.SelectedValue = "1";
                                peNewUsers.Enabled = cblNewGroups.Enabled = false;
                            }
                            else
                            {
                                rblNFSec.SelectedValue = "2";
                                peNewUsers.Enabled = cblNewGroups.Enabled = true;
                            }

                            if (vField["VEditForm"] != null && !(bool)vField["VEditForm"])
                            {
                                // A hidden edit form also hides the edit CAML area, matching what
                                // rblEFSec_SelectedIndexChanged does for "0".
                                rblEFSec.SelectedValue = "0";
                                peEditUsers.Enabled = cblEditGroups.Enabled = false;
                                divFECaml.Visible = false;
                            }
                            else
                            {
                                if (vField["VEditAllowedGroups"] == null && vField["VEditAllowedUsers"] == null)
                                {
                                    rblEFSec.SelectedValue = "1";
                                    peEditUsers.Enabled = cblEditGroups.Enabled = false;
                                }
                                else
                                {
                                    rblEFSec.SelectedValue = "2";
                                    peEditUsers.Enabled = cblEditGroups.Enabled = true;
                                }
                                divFECaml.Visible = true;
                            }

                            // Example: "A^#~#^B" splits into "A" and "B", and each is checked if a
                            // group of that name still exists. Empty pieces are dropped, so a
                            // stored empty string checks nothing.
                            if (vField["VViewAllowedGroups"] != null)
                            {
                                string[] splitViewGroups = vField["VViewAllowedGroups"].ToString().Split(new string[] { ValueSeparator }, StringSplitOptions.RemoveEmptyEntries);
                                if (splitViewGroups != null && splitViewGroups.Length > 0)
                                {
                                    foreach (string viewGroup in splitViewGroups)
                                    {
                                        if (cblViewGroups.Items.FindByValue(viewGroup) != null)
                                        {
                                            cblViewGroups.Items.FindByValue(viewGroup).Selected = true;
                                        }
                                    }
                                }
                            }
                            if (vField["VViewAllowedUsers"] != null)
                            {
                                string[] splitViewUsers = vField["VViewAllowedUsers"].ToString().Split(new string[] { ValueSeparator }, StringSplitOptions.RemoveEmptyEntries);
                                if (splitViewUsers != null && splitViewUsers.Length > 0)
                                {
                                    ArrayList viewUsers = new ArrayList();
                                    foreach (string viewUser in splitViewUsers)
                                    {
                                        PickerEntity entity = new PickerEntity();
                                        entity.Key = viewUser;
                                        // Stored keys are resolved again before they are put back
                                        // into the picker, so each key shows up as a user entry.
                                        entity = peViewUsers.ValidateEntity(entity);
                                        viewUsers.Add(entity);
                                    }
                                    if (viewUsers.Count > 0)
                                    {
                                        peViewUsers.UpdateEntities(viewUsers);
                                    }
                                }
                            }

                            // New and edit groups and users load the same way as the view ones,
                            // each into its own controls.
                            if (vField["VNewAllowedGroups"] != null)
                            {
                                string[] splitNewGroups = vField["VNewAllowedGroups"].ToString().Split(new string[] { ValueSeparator }, StringSplitOptions.RemoveEmptyEntries);
                                if (splitNewGroups != null && splitNewGroups.Length > 0)
                                {
                                    foreach (string newGroup in splitNewGroups)
                                    {
                                        if (cblNewGroups.Items.FindByValue(newGroup) != null)
                                        {
                                            cblNewGroups.Items.FindByValue(newGroup).Selected = true;
                                        }
                                    }
                                }
                            }
                            if (vField["VNewAllowedUsers"] != null)
                            {
                                string[] splitNewUsers = vField["VNewAllowedUsers"].ToString().Split(new string[] { ValueSeparator }, StringSplitOptions.RemoveEmptyEntries);
                                if (splitNewUsers != null && splitNewUsers.Length > 0)
                                {
                                    ArrayList newUsers = new ArrayList();
                                    foreach (string newUser in splitNewUsers)
                                    {
                                        PickerEntity entity = new PickerEntity();
                                        entity.Key = newUser;
                                        entity = peNewUsers.ValidateEntity(entity);
                                        newUsers.Add(entity);
                                    }
                                    if (newUsers.Count > 0)
                                    {
                                        peNewUsers.UpdateEntities(newUsers);
                                    }
                                }
                            }

                            if (vField["VEditAllowedGroups"] != null)
                            {
                                string[] splitEditGroups = vField["VEditAllowedGroups"].ToString().Split(new string[] { ValueSeparator }, StringSplitOptions.RemoveEmptyEntries);
                                if (splitEditGroups != null && splitEditGroups.Length > 0)
                                {
                                    foreach (string editGroup in splitEditGroups)
                                    {
                                        if (cblEditGroups.Items.FindByValue(editGroup) != null)
                                        {
                                            cblEditGroups.Items.FindByValue(editGroup).Selected = true;
                                        }
                                    }
                                }
                            }
                            if (vField["VEditAllowedUsers"] != null)
                            {
                                string[] splitEditUsers = vField["VEditAllowedUsers"].ToString().Split(new string[] { ValueSeparator }, StringSplitOptions.RemoveEmptyEntries);
                                if (splitEditUsers != null && splitEditUsers.Length > 0)
                                {
                                    ArrayList editUsers = new ArrayList();
                                    foreach (string editUser in splitEditUsers)
                                    {
                                        PickerEntity entity = new PickerEntity();
                                        entity.Key = editUser;
                                        entity = peEditUsers.ValidateEntity(entity);
                                        editUsers.Add(entity);
                                    }
                                    if (editUsers.Count > 0)
                                    {
                                        peEditUsers.UpdateEntities(editUsers);
                                    }
                                }
                            }
                            if (!oField.Required && oField.Type != SPFieldType.Calculated && oField.Type != SPFieldType.Computed && oField.Type != SPFieldType.Attachments)
                            {
                                // A stored non-empty script is loaded into the provider and the
                                // tree is rebuilt from it. An empty or missing value rebinds the
                                // tree to the blank data source.
                                if (vField["VFieldEditClientJSFilter"] != null)
                                {
                                    if (!string.IsNullOrEmpty(vField["VFieldEditClientJSFilter"].ToString()))
                                    {
                                        ((JSFilterExpressionProvider)feClientBuilder.Provider).JSSource = vField["VFieldEditClientJSFilter"].ToString();
                                        feClientBuilder.ClearNodeCollection();
                                    }
                                    else
                                    {
                                        feClientBuilder.ClearNodeCollection();
                                        feClientBuilder.DataBind();
                                    }
                                }
                                else
                                {
                                    feClientBuilder.ClearNodeCollection();
                                    feClientBuilder.DataBind();
                                }

                                if (vField["VFieldNewClientJSFilter"] != null)
                                {
                                    if (!string.IsNullOrEmpty(vField["VFieldNewClientJSFilter"].ToString()))
                                    {
                                        ((JSFilterExpressionProvider)fnClientBuilder.Provider).JSSource = vField["VFieldNewClientJSFilter"].ToString();
                                        fnClientBuilder.ClearNodeCollection();
                                    }
                                    else
                                    {
                                        fnClientBuilder.ClearNodeCollection();
                                        fnClientBuilder.DataBind();
                                    }
                                }
                                else
                                {
                                    fnClientBuilder.ClearNodeCollection();
                                    fnClientBuilder.DataBind();
                                }
                            }
                            else
                            {
                                // For required, calculated, computed and attachment fields, both
                                // rows are hidden and both client builders are cleared and rebound
                                // to their blank source.
                                trFEClientFilter.Visible = trFNClientFilter.Visible = false;
                                feClientBuilder.ClearNodeCollection();
                                feClientBuilder.DataBind();
                                fnClientBuilder.ClearNodeCollection();
                                fnClientBuilder.DataBind();
                            }
                        }

                        // The view and edit filters are loaded whatever the field type, including
                        // when the field could not be found.
                        if (vField["VFieldViewCamlFilter"] != null)
                        {
                            // A stored CAML text is assigned to the provider, so the builder shows
                            // the saved view filter instead of the blank one bound by
                            // InitFilterBuilders.
                            if (!string.IsNullOrEmpty(vField["VFieldViewCamlFilter"].ToString()))
                            {
                                ((CamlFilterExpressionProvider)fvBuilder.Provider).CamlSource = vField["VFieldViewCamlFilter"].ToString();
                                fvBuilder.ClearNodeCollection();
                            }
                            else
                            {
                                fvBuilder.ClearNodeCollection();
                                fvBuilder.DataBind();
                            }
                        }
                        else
                        {
                            fvBuilder.ClearNodeCollection();
                            fvBuilder.DataBind();
                        }

                        if (vField["VFieldEditCamlFilter"] != null)
                        {
                            if (!string.IsNullOrEmpty(vField["VFieldEditCamlFilter"].ToString()))
                            {
                                ((CamlFilterExpressionProvider)feBuilder.Provider).CamlSource = vField["VFieldEditCamlFilter"].ToString();
                                feBuilder.ClearNodeCollection();
                            }
                            else
                            {
                                feBuilder.ClearNodeCollection();
                                feBuilder.DataBind();
                            }
                        }
                        else
                        {
                            feBuilder.ClearNodeCollection();
                            feBuilder.DataBind();
                        }
                    }
                }
            }
            else
            {
                // In new mode no tab is preselected, so save passes an empty tab value unless one
                // is chosen.
                ltTabName.Text = String.Empty;
                hfTabName.Value = String.Empty;

                if (FieldId != Guid.Empty)
                {
                    // A FieldId that is not among the listed fields is ignored, and the first
                    // listed field stays selected.
                    if (ddlListFields.Items.FindByValue(FieldId.ToString()) != null)
                    {
                        ddlListFields.SelectedValue = FieldId.ToString();
                    }
                }

                // In new mode the field comes from FieldId when it is in the list; otherwise the
                // first listed field is used. An empty dropdown makes this Guid constructor throw.
                Guid GuidFieldId = new Guid(ddlListFields.SelectedValue);

                SPField oField = null;
                using (SPSite spSite = new SPSite(SPContext.Current.Web.Url))
                {
                    using (SPWeb spWeb = spSite.OpenWeb())
                    {
                        SPList splist = spWeb.Lists[ListId];
                        try
                        {
                            oField = splist.Fields[GuidFieldId];
                        }
                        catch { }
                    }
                }

                if (oField != null)
                {
                    // DateTime fields get the date picker option enabled, but it starts unchecked.
                    if (oField.Type == SPFieldType.DateTime)
                    {
                        cbReplaceDatePicker.Enabled = true;
                    }
                    else
                    {
                        cbReplaceDatePicker.Checked = false;
                        cbReplaceDatePicker.Enabled = false;
                    }

                    if (oField.Type == SPFieldType.Text || oField.Type == SPFieldType.Number || oField.Type == SPFieldType.Integer || (oField is SPFieldMultiLineText && !((SPFieldMultiLineText)oField).RichText))
                    {
                        ddlValidators.Enabled = true;
                    }
                    else
                    {
                        ddlValidators.Enabled = false;
                        ddlValidators.SelectedValue = "0";
                    }

                    // Neither source radio is checked in new mode. Unless one is picked, save
                    // sends ddlACList and ddlACField, which start disabled here.
                    if (oField.Type == SPFieldType.Text)
                    {
                        rblACSettings.Enabled = true;
                        rbThisField.Enabled = rbUseOtherField.Enabled = true;
                        ddlACList.Enabled = false;
                        ddlACField.Enabled = false;
                    }
                    else
                    {
                        rblACSettings.Enabled = false;
                        rblACSettings.SelectedValue = "0";
                        rbThisField.Enabled = rbUseOtherField.Enabled = false;
                        ddlACList.Enabled = false;
                        ddlACField.Enabled = false;
                    }

                    // The net effect of these two blocks is every form set to "1", with the radios
                    // enabled and all group and user pickers disabled.
                    rblVFSec.SelectedValue = rblNFSec.SelectedValue = rblEFSec.SelectedValue = "1";
                    rblVFSec.Enabled = rblNFSec.Enabled = rblEFSec.Enabled = false;
                    cblViewGroups.Enabled = cblEditGroups.Enabled = cblNewGroups.Enabled = false;
                    peEditUsers.Enabled = peNewUsers.Enabled = peViewUsers.Enabled = false;

                    rblVFSec.SelectedValue = rblNFSec.SelectedValue = rblEFSec.SelectedValue = "1";
                    rblVFSec.Enabled = rblNFSec.Enabled = rblEFSec.Enabled = true;
                    peEditUsers.Enabled = peNewUsers.Enabled = peViewUsers.Enabled = false;
                    cblViewGroups.Enabled = cblEditGroups.Enabled = cblNewGroups.Enabled = false;

                    // Required, calculated, computed and attachment fields get no client-side
                    // filter rows.
                    if (oField.Required || oField.Type == SPFieldType.Calculated || oField.Type == SPFieldType.Computed || oField.Type == SPFieldType.Attachments)
                    {
                        trFEClientFilter.Visible = trFNClientFilter.Visible = false;
                        feClientBuilder.ClearNodeCollection();
                        feClientBuilder.DataBind();
                        feClientBuilder.ClearNodeCollection();
                        feClientBuilder.DataBind();
                    }
                }

                // The view and edit CAML builders are rebound to the blank expression from
                // InitFilterBuilders, so new settings start without a filter.
                feBuilder.ClearNodeCollection();
                feBuilder.DataBind();
                fvBuilder.ClearNodeCollection();
                fvBuilder.DataBind();
            }
        }

        /// <summary>
        /// Tells whether the list's template or base type is one the extender web part is added to.
        /// </summary>
        internal bool IsSupportedList(SPList oSPList)
        {
            // Accepts the named generic, event, task, contact, grid and document library
            // templates, one numeric template id, and any list whose base type is document
            // library, generic list or issue. Other lists get no web parts added.
            var res = oSPList.BaseTemplate == SPListTemplateType.GenericList
                   || oSPList.BaseTemplate == SPListTemplateType.Events
                   || oSPList.BaseTemplate == SPListTemplateType.Tasks
                   || oSPList.BaseTemplate == SPListTemplateType.Contacts
                   || oSPList.BaseTemplate == SPListTemplateType.CustomGrid
                   || (int)oSPList.BaseTemplate == 1100
                   || oSPList.BaseTemplate == SPListTemplateType.DocumentLibrary
                   || oSPList.BaseType == SPBaseType.DocumentLibrary
                   || oSPList.BaseType == SPBaseType.GenericList
                   || oSPList.BaseType == SPBaseType.Issue;
            return res;
        }

        /// <summary>
        /// Adds the extender web part to the display, edit and new forms under elevated rights.
        /// </summary>
        private void EnsureFormWebParts()
        {
            // Runs as the system account, so web parts are added to the list form pages whatever
            // rights the current user has on those pages.
            SPSecurity.RunWithElevatedPrivileges(AddFormExtenderWebParts);
        }

        /// <summary>
        /// Any exception is swallowed after unsafe updates are turned off again, so a failure here
        /// does not stop the redirect after saving.
        /// </summary>
        private void AddFormExtenderWebParts()
        {
            // The site is opened again from the URL inside the elevated delegate. Only SharePoint
            // objects created there carry the system account; SPContext's web keeps the current
            // user's rights.
            using (SPSite spSite = new SPSite(SPContext.Current.Web.Url))
            {
                using (SPWeb spSiteWeb = spSite.OpenWeb())
                {
                    try
                    {
                        // Form pages are changed during a postback, so unsafe updates are allowed
                        // here. Every exit path sets the flag back to false, including the early
                        // returns and the catch.
                        spSiteWeb.AllowUnsafeUpdates = true;
                        SPList spList = spSiteWeb.Lists[ListId];
                        if (!IsSupportedList(spList))
                            return;

                        // The display form is handled first, then the edit form, then the new
                        // form. Each gets two passes over its web parts: one looks for an existing
                        // extender, and one finds the first list form web part.
                        string url = spList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url;
                        SPFile file = spSiteWeb.GetFile(url);
                        var mgr = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                        string zoneName = string.Empty;
                        int zoneIndex = 0;
                        bool hasExtension = false;
                        // A form that already holds the extender web part is left as it is; the
                        // forms after it are still checked.
                        foreach (System.Web.UI.WebControls.WebParts.WebPart webpart in mgr.WebParts)
                        {
                            if (webpart is FormExtenderWebPart)
                            {
                                hasExtension = true;
                                break;
                            }
                        }
                        foreach (System.Web.UI.WebControls.WebParts.WebPart webpart in mgr.WebParts)
                        {
                            if (webpart is ListFormWebPart)
                            {
                                // The zone and index of the first list form web part set where the
                                // extender is inserted.
                                zoneName = mgr.GetZoneID(webpart);
                                // Example: a list form web part in zone "Main" at index 1 makes
                                // the extender go in at index 2 of "Main".
                                zoneIndex = webpart.ZoneIndex;
                                break;
                            }
                        }
                        if (!hasExtension && !string.IsNullOrEmpty(zoneName))
                        {
                            FormExtenderWebPart fewp = new FormExtenderWebPart();
                            // The extender goes directly after the list form web part, at its zone
                            // index plus one. A form page with no list form web part gets no
                            // extender.
                            mgr.AddWebPart(fewp, zoneName, zoneIndex + 1);
                        }

                        // The zone, index and flag are reset so that values found on the display
                        // form do not carry over to the edit form.
                        url = spList.Forms[PAGETYPE.PAGE_EDITFORM].Url;
                        file = spSiteWeb.GetFile(url);
                        mgr = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                        zoneName = string.Empty;
                        zoneIndex = 0;
                        hasExtension = false;
                        foreach (System.Web.UI.WebControls.WebParts.WebPart webpart in mgr.WebParts)
                        {
                            if (webpart is FormExtenderWebPart)
                            {
                                hasExtension = true;
                                break;
                            }
                        }
                        foreach (System.Web.UI.WebControls.WebParts.WebPart webpart in mgr.WebParts)
                        {
                            if (webpart is ListFormWebPart)
                            {
                                zoneName = mgr.GetZoneID(webpart);
                                zoneIndex = webpart.ZoneIndex;
                                break;
                            }
                        }
                        if (!hasExtension && !string.IsNullOrEmpty(zoneName))
                        {
                            FormExtenderWebPart fewp = new FormExtenderWebPart();
                            mgr.AddWebPart(fewp, zoneName, zoneIndex + 1);
                        }

                        url = spList.Forms[PAGETYPE.PAGE_NEWFORM].Url;
                        file = spSiteWeb.GetFile(url);
                        mgr = file.GetLimitedWebPartManager(PersonalizationScope.Shared);
                        zoneName = string.Empty;
                        zoneIndex = 0;
                        // The new form comes last, so finding an extender here can return at once
                        // instead of setting a flag.
                        foreach (System.Web.UI.WebControls.WebParts.WebPart webpart in mgr.WebParts)
                        {
                            if (webpart is FormExtenderWebPart)
                            {
                                spSiteWeb.AllowUnsafeUpdates = false;
                                return;
                            }
                        }
                        foreach (System.Web.UI.WebControls.WebParts.WebPart webpart in mgr.WebParts)
                        {
                            if (webpart is ListFormWebPart)
                            {
                                zoneName = mgr.GetZoneID(webpart);
                                zoneIndex = webpart.ZoneIndex;
                                break;
                            }
                        }
                        if (!string.IsNullOrEmpty(zoneName))
                        {
                            FormExtenderWebPart fewp = new FormExtenderWebPart();
                            mgr.AddWebPart(fewp, zoneName, zoneIndex + 1);
                        }
                        spSiteWeb.AllowUnsafeUpdates = false;
                    }
                    catch (Exception)
                    {
                        spSiteWeb.AllowUnsafeUpdates = false;
                    }
                }
            }
        }
 
    }
}
