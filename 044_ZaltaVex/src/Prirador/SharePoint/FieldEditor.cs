using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Prirador.SharePoint.TaggingFeature;

namespace Prirador.SharePoint
{
    /// <summary>
    /// This class is used as an editor control for the TagField.It inherits from the UserControl class
    /// and implements the Microsoft.SharePoint.WebControls.IFieldEditor interface. The IFieldEditor interface provides 
    /// the standard properties and methods that must be implemented to create custom field editor controls.
    /// </summary>
    public class FieldEditor : UserControl, IFieldEditor
    {
        protected DropDownList ddListName;
        protected TextBox tbListForCreatingName;
        protected RadioButton rbConnectToExistngList;
        protected RadioButtonList rblSiteCollectionScope;
        protected RadioButtonList rblAllowInsertNewTags;
        protected TextBox tbMaxTagsCount;
        protected CheckBox chShowAllTags;
        protected DropDownList ddDelimiter;
        protected TextBox tbAutoCompleteListCount;
        protected TextBox tbHelpString;
        protected Label Label3;
        protected Label Label5, lblRemoteSiteUrlTextBoxR1_NotValidMessage;
        protected CustomValidator TagsListNameValidator;
        protected RequiredFieldValidator ListNameRequiredFieldValidatorR2;

        protected string saveTitle;

        /// <summary>
        /// Walks a fixed chain of naming containers from the page's "editor" section down to
        /// "NewFieldControlDiv"; any missing container along the way throws a
        /// NullReferenceException, and an unknown controlID returns null.
        /// </summary>
        public Control GetInputControl(string controlID)
        {
            InputFormSection inputSection = this.TemplateControl.FindControl("editor") as InputFormSection;
            return inputSection.FindControl("PlaceHolderControls").FindControl("editorControl").FindControl("PlaceHolderControl").FindControl("NewFieldControlDiv").FindControl(controlID);
        }

        /// <summary>
        /// Instantiate controls if not already created
        /// </summary>
        protected override void CreateChildControls()
        {
            WebControl x10 = GetInputControl("ListNameRequiredFieldValidatorR2") as WebControl;

            ddListName = GetInputControl("ddListName") as DropDownList;
            rbConnectToExistngList = GetInputControl("ConnectToExistngListRadioButton") as RadioButton;
            rblSiteCollectionScope = GetInputControl("SiteCollectionScopeRadioButtonListR1") as RadioButtonList;
            tbListForCreatingName = GetInputControl("TagsListNameTextBoxR2") as TextBox;
            rblAllowInsertNewTags = GetInputControl("rblAllowInsertNewTags") as RadioButtonList;

            rbConnectToExistngList = GetInputControl("ConnectToExistngListRadioButton") as RadioButton;
            rblSiteCollectionScope = GetInputControl("SiteCollectionScopeRadioButtonListR1") as RadioButtonList;
            Label3 = GetInputControl("Label3") as Label;
            Label5 = GetInputControl("Label5") as Label;
            lblRemoteSiteUrlTextBoxR1_NotValidMessage = GetInputControl("RemoteSiteUrlTextBoxR1_NotValidMessage") as Label;
            TagsListNameValidator = GetInputControl("TagsListNameValidator") as CustomValidator;
            ListNameRequiredFieldValidatorR2 = GetInputControl("ListNameRequiredFieldValidatorR2") as RequiredFieldValidator;

            // The handler is attached on every request, because server-side validation runs on
            // postback and needs the handler in place by then.
            TagsListNameValidator.ServerValidate += new ServerValidateEventHandler(tagsListNameValidator_ServerValidate);

            Label3.Text = TaggingResources.AllowAddNewTags;
            Label5.Text = TaggingResources.SourceList;
            lblRemoteSiteUrlTextBoxR1_NotValidMessage.Text = TaggingResources.txtCouldNotLoadSite;
            TagsListNameValidator.ErrorMessage = TaggingResources.errNameInUse;
            ListNameRequiredFieldValidatorR2.ErrorMessage = TaggingResources.errSpecifyValue;

            // Items and default selections are added only on the first request, because view state
            // restores them on postback; adding them again would duplicate the choices.
            if (!IsPostBack)
            {
                rblAllowInsertNewTags.Items.Add(new ListItem(TaggingResources.txtYes, "1"));
                rblAllowInsertNewTags.Items.Add(new ListItem(TaggingResources.txtNo, "0"));

                rblSiteCollectionScope.Items.Add(new ListItem(TaggingResources.fldSetListSitecollectionDest, "0"));
                rblSiteCollectionScope.Items.Add(new ListItem(TaggingResources.fldSetListThisSiteDest, "1"));

                // Index 0 is the site collection scope, so the first load lists tag lists from all
                // sites.
                rblSiteCollectionScope.SelectedIndex = 0;
                rblAllowInsertNewTags.SelectedIndex = 0;

                // Runs after the scope list has its default selection, because FindTagLists reads
                // SelectedIndex to decide between site collection and current site.
                FindTagLists();
            }
        }

        private void tagsListNameValidator_ServerValidate(object source, ServerValidateEventArgs args)
        {
            // The value is valid unless the name is already taken in the current web; an empty
            // value is left to the required field validator.
            if (Helper.ListNameIsUsed(SPContext.Current.Web, args.Value))
            {
                args.IsValid = false;
            }
        }

        /// <summary>
        /// Handles the initialization of your editor control interface. This method is called from within the CreateField
        /// or EditField methods of the Fields.aspx, FldNew.aspx, or FldEditor.aspx pages.
        /// </summary>
        /// <param name="field">The field to be edited. If this is a new field, this value is always null.</param>
        public void InitializeWithField(SPField field)
        {
            // Null for a new field, so it is only dereferenced inside the field != null check.
            TagField tField = field as TagField;

            if (!IsPostBack)
            {
                if (field != null)
                {
                    ddListName = GetInputControl("ddListName") as DropDownList;
                    rbConnectToExistngList = GetInputControl("ConnectToExistngListRadioButton") as RadioButton;
                    rblSiteCollectionScope = GetInputControl("SiteCollectionScopeRadioButtonListR1") as RadioButtonList;
                    tbListForCreatingName = GetInputControl("TagsListNameTextBoxR2") as TextBox;

                    rbConnectToExistngList = GetInputControl("ConnectToExistngListRadioButton") as RadioButton;
                    rblSiteCollectionScope = GetInputControl("SiteCollectionScopeRadioButtonListR1") as RadioButtonList;

                    // Init stores the custom property concatenated with an empty string, so this
                    // value is not null once the field is loaded and the existing-list option is
                    // selected for a saved field.
                    if (tField.TagsListProperty != null)
                    {
                        rbConnectToExistngList.Checked = true;
                        // Setting SelectedValue throws if the stored name is missing from the
                        // dropdown, for example when it was loaded for the other scope.
                        ddListName.SelectedValue = tField.TagsListProperty;
                    }
                    if (tField.AllowAddTagsProperty != null)
                    {
                        rblAllowInsertNewTags.SelectedValue = tField.AllowAddTagsProperty;
                    }
                }
            }
        }
        /// <summary>
        /// This method is called from within the UpdateField method on the Fields.aspx, FldNew.aspx, or FldEditor.aspx pages after
        /// the user has finished defining the behavior of your new field type and clicks OK. It is a means of taking the values
        /// gathered by the field editor and storing them in the appropriate properties of the field.
        /// </summary>
        /// <param name="field">The field to be edited. If this is a new field, this value is always null.</param>
        /// <param name="isNew">A Boolean value that indicates whether this is a new custom field.</param>
        public void OnSaveChange(SPField field, bool isNew)
        {
            rbConnectToExistngList = GetInputControl("ConnectToExistngListRadioButton") as RadioButton;
            rblSiteCollectionScope = GetInputControl("SiteCollectionScopeRadioButtonListR1") as RadioButtonList;
            tbListForCreatingName = GetInputControl("TagsListNameTextBoxR2") as TextBox;
            rblAllowInsertNewTags = GetInputControl("rblAllowInsertNewTags") as RadioButtonList;

            TagField tField = field as TagField;

            string tagsListName;

            if (rbConnectToExistngList.Checked == true)
            {
                tagsListName = ddListName.SelectedValue;
                // Marks the chosen list as in use before the field's previous list is released.
                Helper.SetTagsListInstanceInUse(SPContext.Current.Web, tagsListName, true);

                if (isNew)
                {
                    tField.UpdateTagsListProperty(tagsListName);
                }
                else
                {
                    if (tField.TagsListProperty != tagsListName)
                    {
                        // Releases the previous list only when the selection changed, so
                        // reselecting the same list leaves it marked in use.
                        Helper.SetTagsListInstanceInUse(SPContext.Current.Web, tField.TagsListProperty, false);
                    }
                }
                tField.TagsListProperty = tagsListName;
            }
            else
            {
                tagsListName = tbListForCreatingName.Text;

                Helper helper = new Helper();
                // Creates the new list under the typed name; the custom validator has already
                // rejected names in use in the current web.
                helper.CreateTagsList(tagsListName, SPContext.Current.Web, true);

                if (isNew)
                {
                    tField.UpdateTagsListProperty(tagsListName);
                }
                else
                {
                    if (tField.TagsListProperty != tagsListName)
                    {
                        Helper.SetTagsListInstanceInUse(SPContext.Current.Web, tField.TagsListProperty, false);
                    }
                }

                tField.TagsListProperty = tagsListName;
            }
            // A new field is still being created, so the value is held in the per-request store
            // that the property getter reads first and that Update clears.
            if (isNew)
            {
                tField.UpdateAllowAddTagsProperty(rblAllowInsertNewTags.SelectedValue);
            }
            else
            {
                tField.AllowAddTagsProperty = rblAllowInsertNewTags.SelectedValue;
            }
        }
        /// <summary>
        /// Indicates whether the Field Editor user control should appear with a separate section within the Fields.aspx, 
        /// FldNew.aspx, or FldEditor.aspx pages.
        /// </summary>
        public bool DisplayAsNewSection
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Handles the radio button selection changed event for using an existing tags list or creating a new tags list.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The EventArgs object.</param>
        protected void ConnectToRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            tbListForCreatingName = GetInputControl("TagsListNameTextBoxR2") as TextBox;
            RadioButton currentRadioButton = sender as RadioButton;

            WebControl requiredFieldValidatorLists = GetInputControl("RequiredFieldValidatorLists") as WebControl;
            WebControl requiredFieldValidatorNewTagsList = GetInputControl("ListNameRequiredFieldValidatorR2") as WebControl;

            // Decides the mode by the radio button's visible text, so the word "new" must stay in
            // the create option's label in every language it is shown in.
            if (currentRadioButton.Text.Contains("new"))
            {
                requiredFieldValidatorLists.Enabled = false;
                requiredFieldValidatorNewTagsList.Enabled = true;
            }
            else
            {
                requiredFieldValidatorLists.Enabled = true;
                requiredFieldValidatorNewTagsList.Enabled = false;
            }

            // When the site setting is anything other than "yes" (case-insensitive), creating
            // lists is disabled and its validator is turned off, whatever option was picked.
            if (Helper.GetSettingsValue(TaggingResources.FldAllowAddLists).ToLower() != "yes")
            {
                tbListForCreatingName.Enabled = false;
                requiredFieldValidatorNewTagsList.Enabled = false;
            }
        }
        /// <summary>
        /// Handles the selection change of the scope RadioButtonList and reloads the available tags lists.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The EventArgs object.</param>
        protected void SiteCollectionScopeRadioButtonList_SelectedIndexChanged(object sender, EventArgs e)
        {
            WebControl requiredFieldValidatorNewTagsList = GetInputControl("ListNameRequiredFieldValidatorR2") as WebControl;

            rbConnectToExistngList = GetInputControl("ConnectToExistngListRadioButton") as RadioButton;
            rblSiteCollectionScope = GetInputControl("SiteCollectionScopeRadioButtonListR1") as RadioButtonList;
            tbListForCreatingName = GetInputControl("TagsListNameTextBoxR2") as TextBox;

            // Clear items
            ddListName.Items.Clear();

            // With the create option selected the dropdown stays empty until the user switches
            // back.
            if (rbConnectToExistngList.Checked)
            {
                // Get new items
                FindTagLists();
            }
        }

        public void FindTagLists()
        {
            WebControl requiredFieldValidatorNewTagsList = GetInputControl("ListNameRequiredFieldValidatorR2") as WebControl;

            // Index 0 means site collection scope, matching the order the items were added in
            // CreateChildControls.
            if (rblSiteCollectionScope.SelectedIndex == 0)
            {
                // Collect all lists that are tagging lists in all sites.
                Helper helper = new Helper();
                foreach (var x in helper.SiteCollectionTagLists(SPContext.Current.Site))
                {
                    string value = (string)x;
                    ddListName.Items.Add(value);
                }
            }
            else
            {
                // Collect all lists that are tagging lists for only this website
                Helper helper = new Helper();

                foreach (var x in helper.SiteTagLists(SPContext.Current.Web))
                {
                    string value = (string)x;
                    ddListName.Items.Add(value);
                }
            }

            if (Helper.GetSettingsValue(TaggingResources.FldAllowAddLists).ToLower() != "yes")
            {
                tbListForCreatingName.Enabled = false;
            }
            // Always left disabled here; the option handler switches it on again when the create
            // option is chosen.
            requiredFieldValidatorNewTagsList.Enabled = false;
        }
    }
}
