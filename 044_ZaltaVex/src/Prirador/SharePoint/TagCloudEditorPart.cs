/*
 * Builds and runs the settings panel for the tag cloud web part. CreateChildControls loads a user
 * control template, finds its inputs by ID, and fills the scope radio buttons, the sort options
 * and the list-name dropdown. SyncChanges copies the web part's stored strings into those inputs,
 * using site settings when the count or a font size is empty. ApplyChanges reads the posted form
 * values back into the web part. Both call EnsureChildControls first so the control fields are set
 * before use. The list dropdown follows the scope value posted with the request, so a scope change
 * shows its lists on the next postback.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Web.UI.WebControls.WebParts;
using Prirador.SharePoint.TaggingFeature;

namespace Prirador.SharePoint {
    /// <summary>
    /// Editor part that edits a TagCloudWebPart through a template of controls rather than the
    /// generic property pane.
    /// </summary>
    public class TagCloudEditorPart : EditorPart {
        /// <summary>
        /// Holds the loaded template; every field below is looked up inside it by ID and stays null
        /// if the template has no control with that ID.
        /// </summary>
        protected Control toolPart;
        protected TextBox tbTagCount;
        protected TextBox tbMinFont;
        protected TextBox tbMaxFont;
        protected DropDownList ddSortType;
        protected DropDownList ddInterfaceType;
        protected DropDownList tagListName;
        protected RadioButtonList rbScopeSelect;
        protected DropDownList ddListName;

        /// <summary>
        /// The ID is derived from the web part's ID, so a web part with ID "TagCloud" gets an
        /// editor part with ID "TagCloudEditorPart".
        /// </summary>
        public TagCloudEditorPart(string webPartID) {
            ID = webPartID + "EditorPart";
        }

        protected override void CreateChildControls() {
            base.CreateChildControls();
            toolPart = this.Page.LoadControl("~/_controltemplates/TaggingFeature/ToolPart.ascx");
            Controls.Add(toolPart);
            tbTagCount = toolPart.FindControl("tbTagCount") as TextBox;
            tbMinFont = toolPart.FindControl("tbMinFont") as TextBox;
            tbMaxFont = toolPart.FindControl("tbMaxFont") as TextBox;
            ddSortType = toolPart.FindControl("ddSortType") as DropDownList;
            ddInterfaceType = toolPart.FindControl("ddInterfaceType") as DropDownList;
            rbScopeSelect = toolPart.FindControl("rbScopeSelect") as RadioButtonList;
            ddListName = toolPart.FindControl("ddListName") as DropDownList;
            // The raw posted value is read because the radio items are cleared and rebuilt below;
            // on a first display nothing is posted, so this is null and is treated as scope "0".
            string selectedValue = Page.Request.Form[rbScopeSelect.UniqueID];
            Helper web = new Helper();           
            // The lists are emptied so that only the items added here appear in them.
            ddListName.Items.Clear();
            rbScopeSelect.Items.Clear();
            ddSortType.Items.Clear();
            tbTagCount.Style.Add(HtmlTextWriterStyle.TextAlign, "right");            
            tbMinFont.Style.Add(HtmlTextWriterStyle.TextAlign, "right");            
            tbMaxFont.Style.Add(HtmlTextWriterStyle.TextAlign, "right");
            // Value "0" stands for the site collection and "1" for the current site; the branches
            // below choose which tag lists to load from these values.
            rbScopeSelect.Items.Add(new ListItem(TaggingResources.fldSetListSitecollectionDest, "0"));
            rbScopeSelect.Items.Add(new ListItem(TaggingResources.fldSetListThisSiteDest, "1"));
            // These items have no explicit value, so each value equals its text; the web part
            // compares SortType with toolpartAlphabetical, so this item's text is what turns on
            // alphabetical order.
            ddSortType.Items.Add(new ListItem(TaggingResources.toolpartAlphabetical));
            ddSortType.Items.Add(new ListItem(TaggingResources.toolpartRate));
            // Null (first display) or "0" loads the site collection's tag lists; a posted value
            // other than "0" or "1" leaves the dropdown empty and no scope selected.
            if (selectedValue == null || selectedValue == "0") {
                rbScopeSelect.SelectedValue = "0";
                foreach (string tagListName in web.SiteCollectionTagLists(SPContext.Current.Site)) {
                    ddListName.Items.Add(tagListName);
                }
            }
            if (selectedValue == "1") {
                rbScopeSelect.SelectedValue = "1";
                foreach (string tagListName in web.SiteTagLists(SPContext.Current.Web)) {
                    ddListName.Items.Add(tagListName);
                }
            }
        }

        protected override void OnPreRender(EventArgs e) {
            base.OnPreRender(e);
        }

        /// <summary>
        /// Values are taken straight from Request.Form by UniqueID and stored as unparsed strings;
        /// a field missing from the post stores null, and parsing happens later in the web part's
        /// CreateChildControls.
        /// </summary>
        public override bool ApplyChanges() {
            EnsureChildControls();
            string listName = Page.Request.Form[ddListName.UniqueID];
            string tagCount = Page.Request.Form[tbTagCount.UniqueID];
            string maxFont = Page.Request.Form[tbMaxFont.UniqueID];
            string minFont = Page.Request.Form[tbMinFont.UniqueID];
            string sortType = Page.Request.Form[ddSortType.UniqueID];
            string interfaceType = Page.Request.Form[ddInterfaceType.UniqueID]; 
            TagCloudWebPart webPart = WebPartToEdit as TagCloudWebPart;
            if (webPart != null) {
                webPart.TagListName = listName;
                webPart.TagsCount = tagCount;
                webPart.MaxFontSize = maxFont;
                webPart.MinFontSize = minFont;
                webPart.SortType = sortType;
                webPart.InterfaceType = interfaceType;
            }
            return true;
        }

        public override void SyncChanges() {
            EnsureChildControls();
            TagCloudWebPart webPart = WebPartToEdit as TagCloudWebPart;
            if (webPart != null) {
                // A value not in the list, such as a deleted list name, is not selected.
                if (webPart.TagListName == null || ddListName.Items.FindByValue(webPart.TagListName) != null) {
                    ddListName.SelectedValue = webPart.TagListName;
                }
                // An empty or null count falls back to the site-wide setting, so the box always
                // shows a value the user can save.
                if (webPart.TagsCount == "" || webPart.TagsCount == null) {
                    tbTagCount.Text = Helper.GetSettingsValue(TaggingResources.FldMaxTagCount);
                }
                else {
                    tbTagCount.Text = webPart.TagsCount;
                }
                if(webPart.MaxFontSize == "" || webPart.MaxFontSize == null) {
                    tbMaxFont.Text = Helper.GetSettingsValue(TaggingResources.FldMaxFontSize);
                }
                else {
                    tbMaxFont.Text = webPart.MaxFontSize;
                }
                if(webPart.MinFontSize == "" || webPart.MinFontSize == null) {                    
                    tbMinFont.Text = Helper.GetSettingsValue(TaggingResources.FldMinFontSize);
                }
                else {
                    tbMinFont.Text = webPart.MinFontSize;
                }
                // Sort and interface values are selected as stored, with no check against the
                // dropdown's items.
                ddSortType.SelectedValue = webPart.SortType;               
                ddInterfaceType.SelectedValue = webPart.InterfaceType; 
            }
        }
    }
    /// <summary>
    /// Adds a ScriptManager only when the page has none yet, because a page can hold just one.
    /// </summary>
    public class ToolPaneScriptManager : WebControl {
        protected override void OnInit(EventArgs e) {
            EnsureChildControls();
            if (ScriptManager.GetCurrent(Page) == null) {
                ScriptManager sm = new ScriptManager();
                Controls.Add(sm);
            }
        }
    }
}
