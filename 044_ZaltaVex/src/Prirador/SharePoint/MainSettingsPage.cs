/*
 * A SharePoint layouts page for the tagging settings. On every request, Page_Load finds the form
 * controls, sets their labels and wires the button and grid handlers. It then rebuilds the
 * DataTable of registered tag lists and binds the grid to it. Only on a first, non-postback load
 * does it copy the stored settings into the controls. Postback handlers run after Page_Load and
 * rely on the shared _web, _list and table fields it has just set. Those handlers save the
 * settings, create a tag list, or delete a registered list together with its registry item, and
 * then redirect.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Data;
using Prirador.SharePoint.TaggingFeature;

namespace Prirador.SharePoint
{
    public class MainSettingsPage : LayoutsPageBase
    {
        /// <summary>
        /// Root web of the current site collection, set in Page_Load. The handlers use it for list
        /// lookups and for the redirect URLs.
        /// </summary>
        private SPWeb _web;
        /// <summary>
        /// Registry list of tag lists, looked up by its resource title. It feeds the grid, and it
        /// is where RowDeleting finds the item to delete.
        /// </summary>
        private SPList _list;
        /// <summary>
        /// Rebuilt from _list on every request. The grid rows and the delete template both index
        /// into it by row position, so handlers must run after Page_Load has refilled it.
        /// </summary>
        DataTable table = new DataTable();


        /// <summary>
        /// Page_Load replaces this instance with the grid declared in the markup. The Add*Column
        /// helpers add to whatever this field holds, so they must be called after that assignment.
        /// </summary>
        public SPGridView tagsLists = new SPGridView(); 

        /// <summary>
        /// Walks a fixed nesting: PlaceHolderMain, then "{type}FormSection", PlaceHolderControls,
        /// "{type}FormControl", PlaceHolderControl, and finally controlID. For example,
        /// ("tbMaxFont", "fontSize") searches inside fontSizeFormSection. If any level is missing,
        /// FindControl returns null and the next chained call throws NullReferenceException.
        /// </summary>
        public Control GetInputControl(string controlID, string type)
        {
            InputFormSection iFrmSection = Page.Form.FindControl("PlaceHolderMain").FindControl(type + "FormSection") as InputFormSection;

            Control retVal = iFrmSection.FindControl("PlaceHolderControls")
                                .FindControl(type + "FormControl")
                                .FindControl("PlaceHolderControl")
                                .FindControl(controlID);
            return retVal;
        }

        /// <summary>
        /// Turns a null field value into "", so unset settings show as empty text and fail the
        /// "Yes" and ";" comparisons instead of throwing.
        /// </summary>
        public string GetTextValueIfNotNull(object obj)
        {
            string retVal = "";
            if (obj != null)
            {
                retVal = obj.ToString();
            }
            return retVal;
        }


        public void Page_Load(object sender, EventArgs e)
        {
            // UI Elements

            _web = SPContext.Current.Site.RootWeb;
            _list = _web.Lists[TaggingResources.TagListsList];

            // FormSection #1 Controls
            RadioButtonList rblAllowAddLists = GetInputControl("rblAllowAddLists", "allowAddLists") as
                RadioButtonList;

            // FormSection #2 Controls
            TextBox tbAutoCompleteMaxCount = GetInputControl("tbAutoCompleteMaxCount", "autoCompleteMaxCount") as
                TextBox;

            // FormSection #3 Controls
            TextBox tbMaxtagsCount = GetInputControl("tbMaxTagsCount", "maxTagsCount") as
               TextBox;

            // FormSection #4 Controls
            TextBox tbHelpString = GetInputControl("tbHelpString", "helpString") as
                TextBox;

            // FormSection #5 Controls
            DropDownList ddDelimiter = GetInputControl("ddDelimiter", "delimiter") as
                DropDownList;

            // FormSection #6 Controls
            TextBox tbMaxFont = GetInputControl("tbMaxFont", "fontSize") as
                TextBox;
            // Both font-size boxes live in the one fontSize section, so they share the section
            // type passed here.
            TextBox tbMinFont = GetInputControl("tbMinFont", "fontSize") as
                TextBox;


             // Buttons
            Button btn_Cancel = Page.Form.FindControl("PlaceHolderMain").FindControl("btn_Cancel") as Button;
            Button btn_Submit = Page.Form.FindControl("PlaceHolderMain").FindControl("btn_Submit") as Button;
            
            btn_Cancel.Text = TaggingResources.Cancel;
            btn_Submit.Text = TaggingResources.Save;

            // UI Element headers
            InputFormSection fsAllowAddLists = Page.Form.FindControl("PlaceHolderMain").FindControl("allowAddListsFormSection") as
                InputFormSection;
            InputFormSection fsAutoCompleteMaxCount = Page.Form.FindControl("PlaceHolderMain").FindControl("autoCompleteMaxCountFormSection") as
                InputFormSection;
            InputFormSection fsMaxTagsCount = Page.Form.FindControl("PlaceHolderMain").FindControl("maxTagsCountFormSection") as
                InputFormSection;
            InputFormSection fsHelpString = Page.Form.FindControl("PlaceHolderMain").FindControl("helpStringFormSection") as
                InputFormSection;
            InputFormSection fsDelimiter = Page.Form.FindControl("PlaceHolderMain").FindControl("delimiterFormSection") as
                InputFormSection;
            InputFormSection fsFontSize = Page.Form.FindControl("PlaceHolderMain").FindControl("fontSizeFormSection") as
                InputFormSection;

            fsAllowAddLists.Title = TaggingResources.sectionAllowAddListsTitle;
            fsAutoCompleteMaxCount.Title = TaggingResources.sectionMaxCountTitle;
            fsDelimiter.Title = TaggingResources.sectionDelimiterTitle;
            fsMaxTagsCount.Title = TaggingResources.sectionMaxCountTitle;
            fsHelpString.Title = TaggingResources.sectionHelpStringTitle;
            fsFontSize.Title = TaggingResources.sectionFontSizeTitle;

            // Yes must be item 0 and No item 1, because the initial selection below sets
            // SelectedIndex by those positions.
            rblAllowAddLists.Items.Add(new ListItem(TaggingResources.txtYes));
            rblAllowAddLists.Items.Add(new ListItem(TaggingResources.txtNo));

            // Only a first load copies stored values into the controls. On postback the posted
            // values are kept, so butOK_Click saves what the user entered.
            if (!IsPostBack)
            {
                SPList settingsList = _web.Lists[TaggingResources.TaggingSettingsList];
                // All settings are kept in the first item of the settings list, so this indexer
                // throws if that list has no items.
                SPListItem settingsItem = settingsList.Items[0];

                // The stored value is compared with the "Yes" text, ignoring case. Any other value,
                // including null or empty, selects "No".
                if (string.Equals(GetTextValueIfNotNull(settingsItem[TaggingResources.FldAllowAddLists]), TaggingResources.txtYes, StringComparison.OrdinalIgnoreCase))
                    rblAllowAddLists.SelectedIndex = 0;
                else
                    rblAllowAddLists.SelectedIndex = 1;
                tbAutoCompleteMaxCount.Text = GetTextValueIfNotNull(settingsItem[TaggingResources.FldAutoCompleteListCount]);
                // A stored ";" selects the first dropdown entry. Any other value, including empty,
                // selects the second.
                if (GetTextValueIfNotNull(settingsItem[TaggingResources.FldDelimitor]) == ";")
                    ddDelimiter.SelectedIndex = 0;
                else
                    ddDelimiter.SelectedIndex = 1;
                tbHelpString.Text = GetTextValueIfNotNull(settingsItem[TaggingResources.FldHelpString]);
                tbMaxtagsCount.Text = GetTextValueIfNotNull(settingsItem[TaggingResources.FldMaxTagCount]);
                tbMaxFont.Text = GetTextValueIfNotNull(settingsItem[TaggingResources.FldMaxFontSize]);
                tbMinFont.Text = GetTextValueIfNotNull(settingsItem[TaggingResources.FldMinFontSize]);

                

            }

            // Lets the row-deleting and create-list postbacks write to the web once the posted
            // form digest has been validated.
            if (IsPostBack && SPUtility.ValidateFormDigest())
                _web.AllowUnsafeUpdates = true;
           
           
            // The create-list panel is hidden on the server side each time. The cancel image hides
            // it again in the browser.
            Panel panelCreateTagList = Page.Form.FindControl("PlaceHolderMain").FindControl("panelCreateTagList") as
                Panel;

            panelCreateTagList.Style.Add(HtmlTextWriterStyle.Display,"none");

            Button btn_Submit_prnt = Page.Form.FindControl("PlaceHolderMain").FindControl("btn_Submit") as Button;
            // This image button creates a new tag list and is separate from btn_Submit, which
            // saves the settings. Handlers are attached on every request because ASP.NET raises
            // postback events only after Page_Load.
            ImageButton btnSubmit = Page.Form.FindControl("PlaceHolderMain").FindControl("btnAddTagsList") as ImageButton;
            btnSubmit.Click += butCreateTagsList_Click;

            ImageButton btnCancel = Page.Form.FindControl("PlaceHolderMain").FindControl("btnImgCancel") as ImageButton;
            // Returning false stops the postback, so cancelling stays entirely in the browser.
            btnCancel.OnClientClick = "priradorHidePanel(this); return false;";
            btn_Submit_prnt.Click += butOK_Click;



            //Show all the tag list

            tagsLists = Page.Form.FindControl("PlaceHolderMain").FindControl("tagsLists") as SPGridView;

            // Binding manually! Since SPGridView has the weird binding nature. :-(
            SPField siteUrlField = _list.Fields.GetField(TaggingResources.SiteUrlField);
            SPField listUrlField = _list.Fields.GetField(TaggingResources.ListUrlField);
            SPField siteNameField = _list.Fields.GetField(TaggingResources.SiteNameField);
            SPField listNameField = _list.Fields.GetField(TaggingResources.ListNameField);
            SPField tagsListInUse = _list.Fields.GetField(TaggingResources.TagsListInUse);
            // "ID" is the built-in item ID. It is requested by this name and read back from table
            // by the delete handlers.
            String idField = "ID";

            SPQuery query = new SPQuery();
            string queryString = "";
            // An empty query applies no filter, so every registry item is returned.
            query.Query = queryString;
            // Limits the returned columns to these six. The DataTable columns take the fields'
            // internal names, which the bound columns below rely on.
            query.ViewFields = "<FieldRef Name=\"" + siteUrlField.InternalName + "\" />" +
                "<FieldRef Name=\"" + tagsListInUse.InternalName + "\" />" +
                "<FieldRef Name=\"" + idField + "\" />" +
                "<FieldRef Name=\"" + listUrlField.InternalName + "\" />" +
                "<FieldRef Name=\"" + listNameField.InternalName + "\" />" + 
                "<FieldRef Name=\"" + siteNameField.InternalName + "\" />";
            SPListItemCollection tagListsGridDataItems = _list.GetItems(query);
            // When the query returns no items, this table can be null. RowCommand checks for that
            // case.
            table = tagListsGridDataItems.GetDataTable();

            // With view state off, rows are not restored from the previous request. The grid is
            // rebuilt and rebound here on every request, which is what lets DeleteRow find the
            // row.
            tagsLists.EnableViewState = false;

            tagsLists.RowDeleting += new GridViewDeleteEventHandler(tagsLists_RowDeleting);
            tagsLists.RowCommand += new GridViewCommandEventHandler(tagsLists_RowCommand);

            tagsLists.AutoGenerateColumns = false;
            // Columns are then added in a fixed order: site link, list link, hidden in-use flag,
            // delete icon.
            tagsLists.Columns.Clear();
            tagsLists.DataSource = table;
            
            // The header shows the resource field name, while the data comes from the internal
            // names.
            AddSiteLinkColumn(siteNameField.InternalName, siteUrlField.InternalName, TaggingResources.SiteNameField);
            AddListLinkColumn(listNameField.InternalName, listUrlField.InternalName, TaggingResources.ListNameField);
            // A bound field with Visible set to false is not rendered. The delete template reads
            // the in-use flag from table directly instead.
            AddHiddenColumn(tagsListInUse.InternalName);

            //Add the delete functionality
            TemplateField tf = new TemplateField();
            // The template posts back with the grid's UniqueID as the event target, so ASP.NET
            // routes "DeleteItem$id" to this grid's RowCommand.
            tf.ItemTemplate = new TemplatedButtonTemplate(tagsLists.UniqueID, table, tagsListInUse.InternalName);
            tf.ItemStyle.HorizontalAlign = HorizontalAlign.Right;

            tagsLists.Columns.Add(tf);

            // Binding raises DataBinding on each row's delete image. That handler builds the
            // image's click script from the matching table row.
            tagsLists.DataBind();

            // With no rows, the grid gets a solid one-pixel border so its empty area still shows.
            if (tagsLists.Rows.Count == 0) {
                tagsLists.BorderStyle = BorderStyle.Solid;
                tagsLists.BorderWidth = 1;
            }
        }

        /// <summary>
        /// Creates the list in the current web, which may differ from the root web held in _web.
        /// The redirect reloads the page so the grid includes the new list.
        /// </summary>
        void butCreateTagsList_Click(object sender, ImageClickEventArgs e)
        {
            TextBox tbTagsListName = Page.Form.FindControl("PlaceHolderMain").FindControl("tbTagsListName") as TextBox;
                Helper TaggingHelper = new Helper();

                TaggingHelper.CreateTagsList(tbTagsListName.Text, SPContext.Current.Web, false);
                Response.Redirect(_web.Url + "/_layouts/TaggingFeature/TaggingSettings.aspx");
        }

        /// <summary>
        /// The delete icon posts the item ID it was rendered for. Its row in table, which was just
        /// rebuilt, is deleted, so a list changed since render does not shift it onto another item;
        /// an item deleted meanwhile has no row.
        /// </summary>
        void tagsLists_RowCommand(object sender, GridViewCommandEventArgs e)
        {
            // Other grid commands are ignored. For example, the argument "17" selects the row with
            // ID 17; if that row is at index 3, DeleteRow(3) raises RowDeleting with RowIndex 3. A
            // non-numeric argument makes ToInt32 throw FormatException.
            if (e.CommandName != "DeleteItem" || table == null)
                return;
            DataRow[] rows = table.Select("ID='" + System.Convert.ToInt32(e.CommandArgument) + "'");
            if (rows.Length > 0)
                tagsLists.DeleteRow(table.Rows.IndexOf(rows[0]));
        }

        /// <summary>
        /// e.RowIndex indexes table, which was just rebuilt from the same unfiltered query; the
        /// row command above gives the index of the item the user clicked.
        /// </summary>
        void tagsLists_RowDeleting(object sender, GridViewDeleteEventArgs e)
        {
            // Maps the row index back to the registry item ID through the rebuilt table.
            string currentItemIdString = table.Rows[e.RowIndex]["ID"].ToString();
            int currentItemId = System.Convert.ToInt32(currentItemIdString);
            SPListItem currentGridItem = _list.GetItemById(currentItemId);


            // Finds the tag list by the registry item's Title. The tag list is deleted first and
            // the registry item after it.
            SPList tagList = Helper.GetTagsListByName(_web.Site, currentGridItem.Title);


            tagList.Delete();
            currentGridItem.Delete();

            // Redirecting rebuilds the grid without the deleted item.
            Response.Redirect(_web.Url + "/_layouts/TaggingFeature/TaggingSettings.aspx");


        }

        //helper methods for filling the grid
        public void AddSiteLinkColumn(string DataTextField, string DataUrl, string headerText)
        {
            HyperLinkField hlf = new HyperLinkField();
            hlf.DataNavigateUrlFields = new string[] { DataUrl };
            // The stored site URL is used exactly as is, so it must already be a full or
            // resolvable address.
            hlf.DataNavigateUrlFormatString = "{0}";
            hlf.HeaderText = headerText;
            hlf.DataTextField = DataTextField;
            
            tagsLists.Columns.Add(hlf);
        }

        public void AddListLinkColumn(string DataTextField, string DataUrl, string headerText)
        {
            HyperLinkField hlf = new HyperLinkField();
            hlf.DataNavigateUrlFields = new string[] { DataUrl };
            
            // The link is the root web URL, a slash, and the stored value, so the stored list URL
            // must be relative to the root web.
            hlf.DataNavigateUrlFormatString = SPContext.Current.Site.RootWeb.Url + "/{0}";
            hlf.HeaderText = headerText;
            hlf.DataTextField = DataTextField;

            tagsLists.Columns.Add(hlf);
        }

        public void AddHiddenColumn(string DataTextField)
        {
            BoundField bf = new BoundField();
            bf.DataField = DataTextField;
            bf.Visible = false;

            tagsLists.Columns.Add(bf);
        }


        /// <summary>
        /// Runs after Page_Load on a postback. The controls are looked up again because Page_Load
        /// keeps them only in local variables.
        /// </summary>
        private void butOK_Click(object sender, EventArgs e)
        {
            // FormSection #1 Controls
            RadioButtonList rblAllowAddLists = GetInputControl("rblAllowAddLists", "allowAddLists") as
                RadioButtonList;

            // FormSection #2 Controls
            TextBox tbAutoCompleteMaxCount = GetInputControl("tbAutoCompleteMaxCount", "autoCompleteMaxCount") as
                TextBox;

            // FormSection #3 Controls
            TextBox tbMaxtagsCount = GetInputControl("tbMaxTagsCount", "maxTagsCount") as
               TextBox;

            // FormSection #4 Controls
            TextBox tbHelpString = GetInputControl("tbHelpString", "helpString") as
                TextBox;

            // FormSection #5 Controls
            DropDownList ddDelimiter = GetInputControl("ddDelimiter", "delimiter") as
                DropDownList;

            // FormSection #6 Controls
            TextBox tbMaxFont = GetInputControl("tbMaxFont", "fontSize") as
                TextBox;
            TextBox tbMinFont = GetInputControl("tbMinFont", "fontSize") as
                TextBox;

            SPList settingsList = _web.Lists[TaggingResources.TaggingSettingsList];
            SPListItem settingsItem = settingsList.Items[0];
            // Stores the selected item's value, which is its text because ListItem(text) sets both
            // to the same string. Page_Load compares the stored value with "Yes", ignoring case,
            // so the two must agree.
            settingsItem[TaggingResources.FldAllowAddLists] = rblAllowAddLists.SelectedValue;
            // Text box values are stored exactly as typed, with no numeric check.
            settingsItem[TaggingResources.FldAutoCompleteListCount] = tbAutoCompleteMaxCount.Text;
            settingsItem[TaggingResources.FldDelimitor] = ddDelimiter.SelectedValue;
            settingsItem[TaggingResources.FldHelpString] = tbHelpString.Text;
            settingsItem[TaggingResources.FldMaxTagCount] = tbMaxtagsCount.Text;
            settingsItem[TaggingResources.FldMaxFontSize] = tbMaxFont.Text;
            settingsItem[TaggingResources.FldMinFontSize] = tbMinFont.Text;
            // Writes all seven fields in one update. On a validated postback, Page_Load has
            // already set AllowUnsafeUpdates on _web.
            settingsItem.Update();

            

            // After saving, the user goes to the site settings page rather than back to this page.
            Response.Redirect(_web.Url + "/_layouts/settings.aspx");
        }

    }
}
