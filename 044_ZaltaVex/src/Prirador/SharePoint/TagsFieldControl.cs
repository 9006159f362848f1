/*
 * Edits a SharePoint tag field as delimiter-separated text and saves it as a two-part value: the
 * tag string and the list's default view URL. CreateChildControls finds the template controls,
 * wires the validator, loads the delimiter and tag list from settings, and renders existing tags
 * as spans plus an "All tags" link for the suggestion picker. OnLoad copies stored tags into the
 * text box and a hidden old-value field on first load. The Value getter rebuilds the value from
 * the posted form. The server validator can reject unknown tags and passes new and old tag strings
 * to Helper.AddEditTagInstance. delimitor and tagsList are shared fields set during control
 * creation or value reading; validation and de-duplication depend on them.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Security.Permissions;

using System.Data.SqlClient;
using System.Collections.Generic;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebPartPages.Communication;
using Microsoft.SharePoint.Utilities;
using Prirador.SharePoint.TaggingFeature;

namespace Prirador.SharePoint
{
    [LicenseProvider(typeof(TagsFieldControl))]
    public class TagsFieldControl : BaseFieldControl
    {
        protected TextBox tagsBox;
        protected HiddenField tagsBoxOldValue;
        protected LinkButton btnShowAll;
        protected CustomValidator tagValidator;

        protected Label lblHelp;
        protected SPList tagsList;
        protected string delimitor;
        private SPFieldMultiColumnValue fieldValue;

        protected HtmlContainerControl mainConteinerDiv;
        protected Label lblWarning;
        protected HtmlGenericControl lblTrialExpired;

        /// <summary>
        /// The default and alternate templates are the same one, so every mode looks up controls by
        /// the same IDs (tbTest, tbOldValue, tagValidator and others).
        /// </summary>
        override protected string DefaultTemplateName
        {
            get
            {
                return "TagFieldsRendering";
            }
        }

        override protected string DefaultAlternateTemplateName
        {
            get
            {
                return "TagFieldsRendering";
            }
        }

        /// <summary>
        /// Outside Display mode, each read rebuilds the value from the posted form, so it reflects
        /// the submitted text, not the stored item value.
        /// </summary>
        public override object Value
        {
            get
            {

                EnsureChildControls();

                if (this.ControlMode != SPControlMode.Display)
                {
                    GetValues();
                }

                return fieldValue;
            }
            set
            {
                EnsureChildControls();
                fieldValue = value as SPFieldMultiColumnValue;
            }
        }



        /// <summary>
        /// Reads the raw posted text by UniqueID rather than tagsBox.Text. It reloads delimitor and
        /// tagsList first because RemoveRepeatedTagsFromString needs the delimiter. Slot 0 holds
        /// the de-duplicated tags and slot 1 the list's default view URL.
        /// </summary>
        private void GetValues()
        {
            if (this.tagsBox != null)
            {

                TagField tagField = this.Field as TagField;
                delimitor = Helper.GetSettingsValue(TaggingResources.FldDelimitor);

                tagsList = Helper.GetTagsListByName(SPContext.Current.Site, tagField.TagsListProperty);

                string tags = RemoveRepeatedTagsFromString(Page.Request.Form[tagsBox.UniqueID]);

                SPFieldMultiColumnValue newFieldValue = new SPFieldMultiColumnValue(2);

                newFieldValue[0] = tags;
                newFieldValue[1] = this.List.DefaultViewUrl;

                ListItemFieldValue = newFieldValue;
                Value = newFieldValue;
                fieldValue = newFieldValue;

            }
        }

        /// <summary>
        /// Puts the stored tag string into the visible box and the hidden field. The hidden field
        /// posts back as the old value, which the validator passes to AddEditTagInstance next to
        /// the new one.
        /// </summary>
        private void SetValues()
        {
            SPFieldMultiColumnValue v = this.ListItemFieldValue as SPFieldMultiColumnValue;

            if (this.tagsBox != null && v != null)
            {
                tagsBox.Text = v[0];
                tagsBoxOldValue.Value = v[0];
            }
        }

        /// <summary>
        /// New mode always starts without a value; Edit and Display take the item's stored
        /// multi-column value, or null if it is absent or of another type.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {

            if (this.ControlMode == SPControlMode.Edit || this.ControlMode == SPControlMode.Display)
            {
                if (this.ListItemFieldValue != null)
                {
                    fieldValue = this.ListItemFieldValue as SPFieldMultiColumnValue;
                }
                else
                    fieldValue = null;
            }

            //in new mode - always null
            if (this.ControlMode == SPControlMode.New)
            {
                fieldValue = null;
            }
            base.OnInit(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            this.EnsureChildControls();

            //display info that licanse throws exception or trial expired
            if (!PriradorHelper.IsTrial())
            {
                lblTrialExpired.Visible = true;
                lblTrialExpired.InnerHtml = "Your License of Alerts Customizer for SharePoint Web Part is expired.<br />\r\n        \t\tPlease visit <a href='http://www.product-vendor.example/alerts-customizer.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/alerts-customizer.aspx</a>\r\n        \t\tfor product support and purchasing information. \r\n        \t\tIf you have a valid license and your system configuration has changed, \r\n        \t\tplease refer to the support section at <a href='http://www.product-vendor.example/support/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/support/default.aspx</a>.<br />\r\n        \t\tFor the latest news and updates please go to <a href='http://www.product-vendor.example/updates/default.aspx' target='_blank' style='color:red;font-weight:bold;'>http://www.product-vendor.example/updates/default.aspx</a>.";
            }

            TagField tagField = this.Field as TagField;
            // In Display mode CreateChildControls returns before locating template controls, so
            // this lookup is where tagsBox gets set in that mode.
            tagsBox = this.TemplateContainer.FindControl("tbTest") as TextBox;



            base.OnLoad(e);

            if (this.ControlMode == SPControlMode.Edit || this.ControlMode == SPControlMode.Display)
            {
                if (this.ListItemFieldValue != null)
                {
                    fieldValue = this.ListItemFieldValue as SPFieldMultiColumnValue;
                }
                else
                    fieldValue = null;
            }


            // Fills the box only on the first request; on postbacks the posted text stays so the
            // user's edits are not overwritten by the stored value.
            if (!Page.IsPostBack && this.ControlMode != SPControlMode.Display)
            {
                SetValues();
            }
        }

        /// <summary>
        /// The first validator call on an instance only sets this flag. Tag checking and saving
        /// happen on later calls, and only while the page is valid.
        /// </summary>
        protected bool validated = false;
        private void tagValidator_ServerValidate(object source, ServerValidateEventArgs args)
        {

            if (validated && Page.IsValid)
            {
                TagField tagField = this.Field as TagField;
                // Convert.ToChar accepts only a one-character string, so the delimiter setting
                // must be exactly one character.
                char delim = Convert.ToChar(delimitor);
                string newValue = Page.Request.Form[tagsBox.UniqueID];
                string oldValue = Page.Request.Form[tagsBoxOldValue.UniqueID];

                // A new item has no earlier tags, so the posted hidden value is replaced with an
                // empty string.
                if (this.ControlMode == SPControlMode.New)
                {
                    oldValue = "";
                }

                bool isFound = false;

                // When adding tags is disallowed ("0"), every entered tag must equal an existing
                // item Title. Empty segments count as found, so a trailing delimiter passes. For
                // example, "a;b;" splits to "a", "b" and "" and is valid if items a and b exist.
                if (tagField.AllowAddTagsProperty == "0")
                {
                    foreach (string value in args.Value.Split(delim))
                    {
                        isFound = false;
                        foreach (SPListItem item in tagsList.Items)
                        {
                            if (value == item.Title || value == "")
                            {
                                isFound = true;
                            }
                        }
                        // Once any tag is missing, IsValid stays false for the rest of the loop.
                        if (!isFound)
                        {
                            args.IsValid = false;
                        }

                    }
                    if (args.IsValid)
                    {
                        // Tags are recorded only when every entered tag exists.
                        Helper.AddEditTagInstance(RemoveRepeatedTagsFromString(newValue), tagsList, delimitor, ControlMode, oldValue);
                    }
                }
                else
                {
                    // When new tags are allowed, the posted tags are recorded without checking
                    // them against the list.
                    Helper.AddEditTagInstance(RemoveRepeatedTagsFromString(newValue), tagsList, delimitor, ControlMode, oldValue);
                }

            }
            else { validated = true; }
        }

        /// <summary>
        /// Keeps the first occurrence of each non-empty tag, case-sensitive, and ends every tag
        /// with the delimiter. For example, with ";" the input "a;b;a;;c" becomes "a;b;c;".
        /// </summary>
        private string RemoveRepeatedTagsFromString(string inputTags)
        {
            string returnString = string.Empty;
            char delim = Convert.ToChar(delimitor);
            List<string> collTags = new List<string>();
            foreach (string tag in inputTags.Split(delim))
            {
                if (!collTags.Contains(tag) && !string.IsNullOrEmpty(tag))
                    collTags.Add(tag);

            }
            foreach (string tag in collTags)
            {
                returnString += string.Format("{0}{1}", tag, delim);
            }

            return returnString;
        }

        /// <summary>
        /// Focus only makes sure the child controls exist; it moves no input focus.
        /// </summary>
        public override void Focus()
        {
            EnsureChildControls();
        }

        protected override void CreateChildControls()
        {

            TagField tagField = this.Field as TagField;
            SPWeb web = SPContext.Current.Web;

            // Without a field there is no template to bind, so nothing is built.
            if (this.Field == null)
                return;
            base.CreateChildControls();
            // Display mode stops here: no validator, tag links or picker are set up.
            if (this.ControlMode == SPControlMode.Display)
                return;

            this.EnsureChildControls();

            //display info that licanse throws exception or trial expired
            lblTrialExpired = this.TemplateContainer.FindControl("lblTrialExpired") as HtmlGenericControl;

            lblWarning = this.TemplateContainer.FindControl("lblWarning") as System.Web.UI.WebControls.Label;
            mainConteinerDiv = this.TemplateContainer.FindControl("mainConteinerDiv") as System.Web.UI.HtmlControls.HtmlContainerControl;

            lblHelp = this.TemplateContainer.FindControl("lblHelp") as System.Web.UI.WebControls.Label;
            tagsBox = this.TemplateContainer.FindControl("tbTest") as TextBox;
            tagsBoxOldValue = this.TemplateContainer.FindControl("tbOldValue") as HiddenField;
            tagValidator = this.TemplateContainer.FindControl("tagValidator") as CustomValidator;
            // The handler is attached each time the controls are created; the validator then
            // raises it during page validation.
            tagValidator.ServerValidate += new ServerValidateEventHandler(tagValidator_ServerValidate);

            delimitor = Helper.GetSettingsValue(TaggingResources.FldDelimitor);

            tagsBox.Style.Add(HtmlTextWriterStyle.ZIndex, "0");

            tagsList = Helper.GetTagsListByName(SPContext.Current.Site, tagField.TagsListProperty);

            // With no tag list found, the control shows a warning and hides its main container
            // instead of building the picker.
            if (tagsList != null)
            {
                btnShowAll = new LinkButton();
                btnShowAll.ID = "btnShowAll";
                btnShowAll.Text = "All tags";
                btnShowAll.Font.Size = new FontUnit("8pt");
                // The client script gets the client-ID form of the showAll element; the server
                // reads the same name in UniqueID form from the posted form further down.
                btnShowAll.Attributes.Add("onClick", String.Format("SetShowAll('{0}')", ClientID + "_ctl00_showAll"));

                string maxTagCount = Helper.GetSettingsValue(TaggingResources.FldMaxTagCount);
                TagSuggestionContextKey contextKey = new TagSuggestionContextKey(tagsList.Title, maxTagCount);
                System.Web.UI.WebControls.Panel divContainer = TemplateContainer.FindControl("divContainer") as System.Web.UI.WebControls.Panel;
                System.Web.UI.WebControls.Panel innerContainer = new System.Web.UI.WebControls.Panel();
                innerContainer.ID = "innerContainer";
                innerContainer.Style.Add("clear", "both");
                innerContainer.Style.Add("text-align", "right");
                TagPickerExtender ctrlPicker = TemplateContainer.FindControl("ctrlPicker") as TagPickerExtender;
                // Rewrites the doubled prefix in the container's client ID to a single prefix
                // before passing it to the picker extender.
                ctrlPicker.DivContainerClientId = divContainer.ClientID.Replace("ctl00_ctl00_divContainer", "ctl00_divContainer");
                ctrlPicker.WebServicePath = ResolveUrl("/_vti_bin/TaggingFeature/TagsSuggestion.asmx");
                ctrlPicker.ElementXPath = "span";
                ctrlPicker.ContextKey = contextKey;
                ctrlPicker.NoItemsMsg = "No tag coincidence found";
                ctrlPicker.Divider = delimitor;


                SPQuery query = new SPQuery();
                SPField orderByField = tagsList.Fields[TaggingResources.TagsCounter];
                string orderBy = orderByField.InternalName;
                string where = "Title";
                query.Query = "<OrderBy><FieldRef Name=\"" + orderBy + "\" /></OrderBy>";
                query.ViewFields = "<FieldRef Name=\"" + orderBy + "\" /><FieldRef Name=\"" + where + "\" />";


                // An empty max-count setting means no limit; any other value goes through
                // Convert.ToInt32, which throws on non-numeric text.
                int maxCount = -1;
                string maxTagCountString = Helper.GetSettingsValue(TaggingResources.FldMaxTagCount);
                if (maxTagCountString == "")
                {
                    maxCount = int.MaxValue;
                }
                else
                {
                    maxCount = Convert.ToInt32(maxTagCountString);
                }

                // A posted showAll field lifts the limit so every tag link is rendered.
                if (Page.Request.Form[this.UniqueID + "$ctl00$showAll"] != null)
                {
                    maxCount = int.MaxValue;
                }

                SPListItemCollection itemsColl = tagsList.GetItems(query);
                // Line breaks in the help text become HTML breaks; an empty help text hides the
                // label.
                string helpString = Helper.GetSettingsValue(TaggingResources.FldHelpString).Replace("\r\n", "<br/>");
                if (helpString.Length == 0)
                    lblHelp.Visible = false;
                lblHelp.Text = helpString;
                // Walks tagsList.Items in list order and takes the first maxCount entries,
                // skipping empty titles. Each link text is the title plus a literal semicolon,
                // whatever delimiter is configured.
                for (int j = 0; j < Math.Min(maxCount, tagsList.Items.Count); j++)
                {
                    SPListItem item = tagsList.Items[j];
                    if (item.Title != "")
                    {
                        TagLinkControl tagLink = new TagLinkControl(string.Format("{0};", item.Title), tagsBox.UniqueID, Helper.GetSettingsValue(TaggingResources.FldDelimitor), j);
                        divContainer.Controls.Add(tagLink);
                    }
                }

                int mTC = int.MinValue;
                int.TryParse(Helper.GetSettingsValue(TaggingResources.FldMaxTagCount), out mTC);
                // For example, a limit of 10 with 25 tags shows the link because 10 <= 25. After
                // show-all, maxCount is int.MaxValue, which is greater than 25, so the link hides.
                btnShowAll.Visible = (maxCount <= tagsList.Items.Count);
                string mTd = Helper.GetSettingsValue(TaggingResources.FldShowAllTags);
                // A show-all setting of "no", in any letter case, hides the link regardless of the
                // count.
                if (mTd.ToLower() == "no")
                {
                    btnShowAll.Visible = false;
                }

                innerContainer.Controls.Add(btnShowAll);
                divContainer.Controls.Add(innerContainer);
                Controls.Add(divContainer);
            }
            else
            {
                lblWarning.Text = "Some field settings are not correct becouse of tags list has been deleted";
                mainConteinerDiv.Visible = false;
            }
        }
    }

    /// <summary>
    /// Renders the tag title HTML-encoded inside a span, the element type the picker is given as
    /// its ElementXPath.
    /// </summary>
    public class TagLinkControl : LiteralControl
    {
        private string _title;
        public TagLinkControl(string title, string textBoxID, string delimitor, int count)
        {
            _title = title;
        }

        protected override void Render(HtmlTextWriter output)
        {
            output.Write(string.Format("<span>{0}</span>", SPHttpUtility.HtmlEncode(_title)));
            base.Render(output);
        }
    }
}
