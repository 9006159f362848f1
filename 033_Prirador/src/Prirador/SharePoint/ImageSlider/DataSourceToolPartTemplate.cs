/*
 * Lets an editor point the image slider at a document library and choose which view and columns
 * feed it. LoadProperties keeps the saved property bag. BindValues reads that bag into the text
 * boxes and checkboxes, then opens the chosen web inside the current site collection. It fills the
 * library drop-down, then the view and field drop-downs for the selected library, and reselects
 * the saved values. The refresh button and a library change rebuild the same chain from the
 * controls instead of from saved values. Reading Properties turns the controls back into a flat
 * dictionary, and OnPreRender shows or hides the custom link box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Prirador.SharePoint.ImageSlider.Helpers;

namespace Prirador.SharePoint.ImageSlider
{
    public class DataSourceToolPartTemplate : ImageSliderToolPartTemplateBase
    {
        #region UI controls

        #region buttons

        protected Button btnRefreshSite;

        #endregion buttons

        #region DropDownLists

        protected DropDownList ddlLibrary;

        protected DropDownList ddlUrlField;

        protected DropDownList ddlDescriptionField;

        protected DropDownList ddlListView;

        protected DropDownList ddlFilterField;

        protected DropDownList ddlAltField;

        #endregion DropDownLists

        #region checkboxes

        protected CheckBox cbInFolders;

        protected CheckBox cbOpenInNewWindow;

        #endregion checkboxes

        #region labels

        protected Label lblItemMask;

        protected Label lblLibraryView;

        protected Label lblSiteName;

        protected Label lblLibraryName;

        protected Label lblLibFolder;

        protected Label lblFilterField;

        protected Label lblAltField;

        #endregion labels

        #region textareas

        protected TextBox tbxItemMask;

        protected TextBox tbxCustomLink;

        protected TextBox tbxLibFolder;

        protected TextBox tbxSiteName;

        #endregion textareas
        #endregion

        #region Init
        private void InitControlsText()
        {
            lblFilterField.Text = ResourceHelper.GetLocalizedString("FilterField");
        }
        private void InitHandlers()
        {
            btnRefreshSite.Click += BtnRefreshSiteOnClick;
            ddlLibrary.SelectedIndexChanged += DdlLibraryOnSelectedIndexChanged;
        }


        #endregion
        #region Handlers

        #region Service functions

        /// <summary>
        /// Turns the site name box into a server-relative path for OpenWeb. Relative text is
        /// returned unchanged; an absolute URL is opened as its own SPSite so the web it points at
        /// can report its server-relative URL. Both objects are disposed before returning.
        /// </summary>
        private string GetSiteRelativeUrl()
        {
            var url = tbxSiteName.Text;
            if (SPUrlUtility.IsUrlRelative(url))
            {
                return url;
            }

            using (var site = new SPSite(url))
            {
                using (var web = site.OpenWeb())
                {
                    return web.ServerRelativeUrl;
                }
            }
        }

        #endregion

        private void BtnRefreshSiteOnClick(object sender, EventArgs eventArgs)
        {
            try
            {
                // The web is opened by path from the current site collection, so the typed site
                // has to resolve inside that collection; when opening fails, the catch below
                // empties every list.
                using (var site = new SPSite(SPContext.Current.Site.ID))
                using (var web = site.OpenWeb(GetSiteRelativeUrl()))
                {
                    LoadSiteLibraries(web);

                    // LoadSiteLibraries gets no saved value here, so the drop-down falls back to
                    // its first library, and that library's ID drives every dependent list.
                    if (ddlLibrary.Items.Count > 0)
                    {
                        // Library items carry the list ID as their value, so the selected value
                        // parses back into the GUID used to index web.Lists.
                        var listId = new Guid(ddlLibrary.SelectedValue);
                        // LibraryViews
                        LoadLibraryViews(web, listId);
                        // Desc Field
                        LoadLibraryFields(ddlDescriptionField, web, listId);
                        // Alt Field
                        LoadLibraryFields(ddlAltField, web, listId);
                        // Filter Field
                        LoadLibraryFields(ddlFilterField, web, listId);
                        // Url Field
                        LoadListFieldsLink(web, listId);
                    }
                }
            }
            catch (Exception)
            {
                // The typed site could not be opened, so the lists of the previous site are
                // emptied rather than left to be saved with the new site name.
                ddlLibrary.Items.Clear();
                ddlListView.Items.Clear();
                ddlDescriptionField.Items.Clear();
                ddlAltField.Items.Clear();
                ddlFilterField.Items.Clear();
                ddlUrlField.Items.Clear();
                return;
            }
        }

        /// <summary>
        /// Rebuilds only the view and field lists for the newly chosen library and keeps the
        /// library list itself. Any exception is dropped, and lists reloaded before it stay as they
        /// are.
        /// </summary>
        protected void DdlLibraryOnSelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                using (var site = new SPSite(SPContext.Current.Site.ID))
                using (var web = site.OpenWeb(GetSiteRelativeUrl()))
                {
                    if (ddlLibrary.Items.Count > 0)
                    {
                        var listId = new Guid(ddlLibrary.SelectedValue);
                        // LibraryViews
                        LoadLibraryViews(web, listId);
                        // Desc Field
                        LoadLibraryFields(ddlDescriptionField, web, listId);
                        // Alt Field
                        LoadLibraryFields(ddlAltField, web, listId);
                        // Filter Field
                        LoadLibraryFields(ddlFilterField, web, listId);
                        // Url Field
                        LoadListFieldsLink(web, listId);
                    }
                }
            }
            catch (Exception)
            {
                return;
            }
        }


        #endregion

        #region Base members overriding
        protected override void OnInit(EventArgs e)
        {
            InitControlsText();
            InitHandlers();
        }

        protected override void OnPreRender(EventArgs e)
        {
            // PreRender follows the postback handlers, so this sets the final look of the custom
            // link box from the selection they left. It sets both display and visibility, whereas
            // LoadListFieldsLink sets visibility only.
            if (ddlUrlField.SelectedValue == "[Custom link]")
            {
                tbxCustomLink.Style.Add(HtmlTextWriterStyle.Display, "inline");
                tbxCustomLink.Style.Add(HtmlTextWriterStyle.Visibility, "visible");
            }
            else
            {
                tbxCustomLink.Style.Add(HtmlTextWriterStyle.Display, "none");
                tbxCustomLink.Style.Add(HtmlTextWriterStyle.Visibility, "hidden");
            }
            base.OnPreRender(e);
        }

        /// <summary>
        /// Requires LoadProperties first. The two flags are stored as booleans, whose text "True"
        /// or "False" bool.Parse accepts. A missing key yields an empty string, on which bool.Parse
        /// throws a FormatException that is not caught here.
        /// </summary>
        public override void BindValues()
        {
            // Include folders
            cbInFolders.Checked = bool.Parse(GetValue("IncludeFolders"));
            // Open in new window
            cbOpenInNewWindow.Checked = bool.Parse(GetValue("OpenInNewWindow"));
            // Items Mask
            tbxItemMask.Text = GetValue("ItemsMask");
            // The site name is set before the web is opened because GetSiteRelativeUrl reads it
            // from this text box.
            tbxSiteName.Text = GetValue("SiteName");
            tbxLibFolder.Text = GetValue("LibFolder");
            using (var site = new SPSite(SPContext.Current.Site.ID))
            using (var web = site.OpenWeb(GetSiteRelativeUrl()))
            {
                // Site libraries
                LoadSiteLibraries(web, GetValue("LibrarySource"));
                // With no libraries, the dependent drop-downs are not touched and keep their
                // earlier items.
                if (ddlLibrary.Items.Count > 0)
                {
                    var listId = new Guid(ddlLibrary.SelectedValue);
                    // LibraryViews
                    LoadLibraryViews(web, listId, GetValue("ListView"));
                    // Desc field
                    LoadLibraryFields(ddlDescriptionField, web, listId, GetValue("DescriptionField"));
                    // Alt field
                    LoadLibraryFields(ddlAltField, web, listId, GetValue("AltField"));
                    // Filter field
                    LoadLibraryFields(ddlFilterField, web, listId, GetValue("FilterField"));
                    // Url Field
                    LoadListFieldsLink(web, listId, GetValue("UrlField"));
                }
            }
        }
        public override void LoadProperties(IDictionary<string, object> props)
        {
            _props = props;
        }

        public override IDictionary<string, object> Properties
        {
            get
            {
                return GetProps();
            }
        }
        #endregion

        #region Load UI controls content methods

        /// <summary>
        /// Lists the visible document libraries by title, with their IDs as values, then selects
        /// the saved library if it is still there. Errors are swallowed; since the items are
        /// cleared first, an error before they are added leaves the list empty, and callers then
        /// skip the dependent loads.
        /// </summary>
        private void LoadSiteLibraries(SPWeb web, string itemValue = null)
        {
            try
            {
                ddlLibrary.Items.Clear();
                var items = web
                    .GetListsOfType(SPBaseType.DocumentLibrary)
                    .Cast<SPList>()
                    .Where(p => !p.Hidden)
                    .OrderBy(p => p.Title)
                    .Select(v => new ListItem(v.Title, v.ID.ToString()));
                ddlLibrary.Items.AddRange(items.ToArray());
                if (itemValue != null)
                {
                    var item = ddlLibrary.Items.FindByValue(itemValue);
                    if (item != null)
                    {
                        ddlLibrary.ClearSelection();
                        item.Selected = true;
                    }
                }

            }
            catch (Exception)
            {
                return;
            }
        }

        private void LoadLibraryViews(SPWeb web, Guid listId, string itemValue = null)
        {
            ddlListView.Items.Clear();
            // The placeholder is built from text alone, so its value is also "[Not use]", and that
            // string is what gets saved when no view is picked.
            ddlListView.Items.Add(new ListItem("[Not use]"));
            var items = web.Lists[listId]
                .Views
                .Cast<SPView>()
                .Where(p => !p.Hidden)
                .OrderBy(p => p.Title)
                .Select(v => new ListItem(v.Title, v.ID.ToString()));

            ddlListView.Items.AddRange(items.ToArray());
            if (itemValue != null)
            {
                var item = ddlListView.Items.FindByValue(itemValue);
                if (item != null)
                {
                    ddlListView.ClearSelection();
                    item.Selected = true;
                }
            }
        }

        /// <summary>
        /// Takes a ListControl so one method fills the description, alt and filter drop-downs
        /// alike. Each gets a placeholder, then the visible fields by title with field IDs as
        /// values.
        /// </summary>
        private void LoadLibraryFields(ListControl list, SPWeb web, Guid listId, string itemValue = null)
        {
            list.Items.Clear();
            list.Items.Add(new ListItem("[Not use]"));
            var items = web.Lists[listId]
                .Fields
                .Cast<SPField>()
                .Where(p => !p.Hidden)
                .OrderBy(p => p.Title)
                .Select(v => new ListItem(v.Title, v.Id.ToString()))
                .ToArray();
            list.Items.AddRange(items);
            if (itemValue != null)
            {
                var item = list.Items.FindByValue(itemValue);
                if (item != null)
                {
                    list.ClearSelection();
                    item.Selected = true;
                }
            }
        }

        private void LoadListFieldsLink(SPWeb web, Guid listId, string itemValue = null)
        {
            ddlUrlField.Items.Clear();
            ddlUrlField.Items.Add(new ListItem("[Not use]"));
            // Two more pseudo-entries follow the placeholder. Their text is also their value, and
            // OnPreRender and GetProps compare against "[Custom link]" literally.
            ddlUrlField.Items.Add(new ListItem("[File URL]"));
            ddlUrlField.Items.Add(new ListItem("[Custom link]"));
            // Only plain text and hyperlink columns are offered as a link source.
            var items = web.Lists[listId]
               .Fields
               .Cast<SPField>()
               .Where(p => !p.Hidden && (p.Type == SPFieldType.Text || p.Type == SPFieldType.URL))
               .OrderBy(p => p.Title)
               .Select(v => new ListItem(v.Title, v.Id.ToString()))
               .ToArray();
            ddlUrlField.Items.AddRange(items);

            var item = ddlUrlField.Items.FindByValue(itemValue);
            if (item != null)
            {
                ddlUrlField.ClearSelection();
                item.Selected = true;
            }

            // The custom link text is restored from the saved bag, not from what is in the box, so
            // after a refresh the box shows the stored link. When no saved value is passed, the
            // placeholder stays selected and the box is emptied.
            if (ddlUrlField.SelectedValue == "[Custom link]")
            {
                tbxCustomLink.Style.Add(HtmlTextWriterStyle.Visibility, "visible");
                tbxCustomLink.Text = GetValue("LinkForAllImage");
            }
            else
            {
                tbxCustomLink.Style.Add(HtmlTextWriterStyle.Visibility, "hidden");
                tbxCustomLink.Text = string.Empty;
            }
        }
        #endregion
        #region Helpers
        private IDictionary<string, object> _props;
        /// <summary>
        /// A missing key reads as an empty string rather than failing; _props has to be set by
        /// LoadProperties first.
        /// </summary>
        private string GetValue(string key)
        {
            if (_props.ContainsKey(key))
            {
                return _props[key].ToString();
            }
            return string.Empty;
        }
        #endregion
        #region Properties
        /// <summary>
        /// Values are the drop-downs' selected values, which are GUID strings or pseudo-entry text,
        /// plus two flags stored as booleans. An empty drop-down gives an empty string.
        /// </summary>
        private IDictionary<string, object> GetProps()
        {
            var result = new Dictionary<string, object>();
            result.Add("SiteName", tbxSiteName.Text);
            result.Add("LibrarySource", ddlLibrary.SelectedValue);
            result.Add("UrlField", ddlUrlField.SelectedValue);
            result.Add("AltField", ddlAltField.SelectedValue);
            // The custom link is kept only while the custom entry is selected, and the box is
            // cleared too so it matches what is saved.
            if (ddlUrlField.SelectedValue != "[Custom link]")
                tbxCustomLink.Text = string.Empty;
            result.Add("LinkForAllImage", tbxCustomLink.Text);
            result.Add("OpenInNewWindow", cbOpenInNewWindow.Checked);
            string fieldValue = tbxLibFolder.Text;
            // Example: a folder typed as "\photos//summer/" splits into photos and summer and is
            // stored and shown as "photos/summer"; an entry made only of separators becomes empty.
            string[] pathParts = fieldValue.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            string result2 = string.Join("/", pathParts);
            tbxLibFolder.Text = result2;
            result.Add("LibFolder", result2);
            result.Add("DescriptionField", ddlDescriptionField.SelectedValue);
            result.Add("IncludeFolders", cbInFolders.Checked);
            result.Add("ItemsMask", tbxItemMask.Text);
            result.Add("ListView", ddlListView.SelectedValue);
            // IsValuesSet only records whether any library was listed, not whether a field or view
            // was chosen.
            bool isValid = ddlLibrary.Items.Count > 0;
            result.Add("IsValuesSet", isValid);
            result.Add("FilterField", ddlFilterField.SelectedValue);
            return result;
        }
        #endregion
    }
}
