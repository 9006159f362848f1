/*
 * A list settings control that chooses which columns get duplicate checking and in what scope. On
 * every load it builds a table of the list's visible fields, each with a checkbox and a scope
 * dropdown, pre-filled from the storage list entries for the current list. Three dictionaries hold
 * the state. They are filled while the table is built, updated by the change events, and read by
 * SaveFieldMask when OK is clicked. OK writes, updates or deletes one storage entry per field,
 * adds CustomMaskEventReceiver to the list if it is missing, and returns to the list settings
 * page.
 */
namespace Prirador.CustomMask
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    public class SettingsControl : UserControl
    {
        #region Private Constants

        private const string ListIdQuery = "<Where><Eq><FieldRef Name=\"ListId\" /><Value Type=\"Text\">{0}</Value></Eq></Where>";

        #endregion Private Constants

        #region Protected Fields

        protected PlaceHolder phFieldTable;

        protected Button btnOK;

        protected Button btnCancel;

        /// <summary>
        /// Keyed by checkbox ID; holds whether each field is marked, first from storage and then
        /// from posted changes.
        /// </summary>
        protected Dictionary<string, bool> ListCbValue = new Dictionary<string, bool>();

        /// <summary>
        /// Keyed by dropdown ID, which is ddl plus the internal name; SaveFieldMask looks the scope
        /// up by rebuilding that key.
        /// </summary>
        protected Dictionary<string, Scope> ListDdlValue = new Dictionary<string, Scope>();

        /// <summary>
        /// Keyed by internal name and saved as ColumnType, which CheckDublicate uses to choose
        /// lookup or URL handling.
        /// </summary>
        protected Dictionary<string, SPFieldType> ListFieldTypes = new Dictionary<string, SPFieldType>();

        #endregion Protected Fields

        #region Public Properties

        public Guid CurrentListId
        {
            get
            {
                // Requires a list in the current SharePoint context.
                return SPContext.Current.List.ID;
            }
        }

        #endregion Public Properties

        #region Protected Methods

        protected override void OnLoad(EventArgs e)
        {
            Visible = true;
            #region Create field panel
            // The table is rebuilt on every request, postbacks included. This lets posted checkbox
            // and dropdown values reach recreated controls with the same IDs, and their change
            // events fire before the button click.
            CreateFieldPanel();
            #endregion Create
        }

        /// <summary>
        /// Search for helper items in on the host site collection
        /// </summary>
        /// <returns>Items copllection</returns>
        private SPListItemCollection GetHelperItems()
        {
            // The site is reopened by id inside the elevated block, so the query runs with
            // elevated rights rather than the current user's.
            Guid rootSiteId = SPContext.Current.Site.ID;
            SPListItemCollection items = null;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite rootSite = new SPSite(rootSiteId))
                {
                    using (SPWeb rootWeb = rootSite.RootWeb)
                    {
                        SPList list = rootWeb.Lists["Prirador Custom Identifier Storage list"];
                        SPQuery query = new SPQuery();
                        query.Query = string.Format(ListIdQuery, CurrentListId.ToString());
                        items = list.GetItems(query);
                        // Reading Count loads the items now, while the web is still open.
                        int loadedCount = items.Count;
                    }
                }
            });
            return items;
        }

        private void CreateFieldPanel()
        {
            SPWeb web = SPContext.Current.Web;
            SPList list = web.Lists[CurrentListId];
            Table fieldTable = new Table();
            fieldTable.BorderWidth = Unit.Pixel(0);
            fieldTable.CellSpacing = 0;
            fieldTable.CellPadding = 2;
            fieldTable.Style.Add(HtmlTextWriterStyle.Width, "100%");
            TableRow row = new TableRow();
            TableCell cell = new TableCell();
            cell.CssClass = "ms-authoringcontrols";
            cell.Text = "<b>Apply</b>";
            row.Cells.Add(cell);
            cell = new TableCell();
            cell.CssClass = "ms-authoringcontrols";
            cell.Text = "<b>Fields</b>";
            row.Cells.Add(cell);
            cell = new TableCell();
            cell.CssClass = "ms-authoringcontrols";
            cell.Text = "<b>Scope</b>";
            row.Cells.Add(cell);
            fieldTable.Rows.Add(row);

            // Visible fields are ordered by display title, and each row's control IDs carry the
            // internal name so the settings can be matched back.
            List<SPField> fields = Extensions.GetVisibleFields(list, null, true);
            fields.Sort((f1, f2) => f1.Title.CompareTo(f2.Title));
            foreach (SPField field in fields)
            {
                row = new TableRow();

                cell = new TableCell();
                cell.CssClass = "ms-authoringcontrols";
                CheckBox cb = new CheckBox();
                // The ID takes the form cb + internal name + |Name + title; for example
                // cbCode|NameOrder code, which SaveFieldMask splits back into Code and Order code.
                cb.ID = "cb" + field.InternalName + "|Name" + field.Title;
                cell.Controls.Add(cb);
                row.Cells.Add(cell);
                cell = new TableCell();
                cell.CssClass = "ms-authoringcontrols";
                cell.Text = field.Title;
                row.Cells.Add(cell);

                var ddl = new DropDownList();
                ddl.ID = "ddl" + field.InternalName;
                ddl.Items.Add(new ListItem("Current List", Scope.List.ToString()));
                ddl.Items.Add(new ListItem("Current Site", Scope.Web.ToString()));
                ddl.Items.Add(new ListItem("Current Site Collection", Scope.Site.ToString()));
                cell = new TableCell();
                cell.CssClass = "ms-authoringcontrols";
                cell.Controls.Add(ddl);
                row.Cells.Add(cell);

                // The storage query runs once per field. A stored entry for this column checks the
                // box and selects its scope.
                foreach (SPListItem item in GetHelperItems())
                {
                    if (item["InternalName"].ToString() == field.InternalName)
                    {
                        #region Checked
                        cb.Checked = true;
                        var valSelectItem = ddl.Items.FindByValue(item["Scope"].ToString());
                        // A stored scope that isn't among the dropdown values leaves the box
                        // checked with Current List selected.
                        if (valSelectItem == null)
                            break;
                        ddl.ClearSelection();
                        valSelectItem.Selected = true;
                        #endregion Checked
                        break;
                    }
                }
                cb.CheckedChanged += Cb_CheckedChanged;
                ddl.SelectedIndexChanged += Ddl_SelectedIndexChanged;
                // Initial state is recorded here, so fields left unchanged on postback are still
                // saved with their loaded values.
                ListCbValue[cb.ID] = cb.Checked;
                ListDdlValue[ddl.ID] = (Scope)Enum.Parse(typeof(Scope), ddl.SelectedValue);
                ListFieldTypes[field.InternalName] = field.Type;
                fieldTable.Rows.Add(row);
            }
            phFieldTable.Controls.Add(fieldTable);
        }

        private void Ddl_SelectedIndexChanged(object sender, EventArgs e)
        {
            var ddl = sender as DropDownList;
            ListDdlValue[ddl.ID] = (Scope)Enum.Parse(typeof(Scope), ddl.SelectedValue);
        }

        private void Cb_CheckedChanged(object sender, EventArgs e)
        {
            var cb = sender as CheckBox;
            ListCbValue[cb.ID] = cb.Checked;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            btnOK.Click += BtnOK_Click;
            btnCancel.Click += BtnCancel_Click;
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // Cancel saves nothing and goes back to the list settings page.
            SPUtility.Redirect(SPContext.Current.Web.Url + "/_layouts/listedit.aspx?List=" + HttpUtility.UrlEncode(CurrentListId.ToString()), SPRedirectFlags.Default, HttpContext.Current);
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            // Settings are saved before the receiver is registered, then the page returns to the
            // list settings page.
            SaveFieldMask();
            RegisterEventReceivers();
            SPUtility.Redirect(SPContext.Current.Web.Url + "/_layouts/listedit.aspx?List=" + HttpUtility.UrlEncode(CurrentListId.ToString()), SPRedirectFlags.Default, HttpContext.Current);
        }

        internal void RegisterEventReceivers()
        {
            SPWeb web = SPContext.Current.Web;
            SPList list = web.Lists[CurrentListId];
            Assembly asm = Assembly.GetExecutingAssembly();
            string asmName = asm.FullName;
            string className = typeof(CustomMaskEventReceiver).FullName;
            bool mask = false;
            // Any existing definition with this class name counts as registered, so repeated saves
            // don't add the pair again.
            foreach (SPEventReceiverDefinition definition in list.EventReceivers)
            {
                if (definition.Class == className)
                {
                    mask = true;
                    break;
                }
            }
            if (!mask)
            {
                // Both the add and the update events go to CustomMaskEventReceiver in this same
                // assembly.
                list.EventReceivers.Add(SPEventReceiverType.ItemAdding, asmName, className);
                list.EventReceivers.Add(SPEventReceiverType.ItemUpdating, asmName, className);
                list.Update();
            }
        }

        private void SaveFieldMask()
        {
            // Every recorded field is saved, checked or not, so unchecking a field removes its
            // stored entry.
            foreach (var field in ListCbValue)
            {
                var fieldInternalName = field.Key.Substring(2, field.Key.IndexOf("|Name") - 2);
                var fieldName = field.Key.Substring(field.Key.IndexOf("|Name") + 5);
                var scope = ListDdlValue["ddl" + fieldInternalName];
                var fieldType = ListFieldTypes[fieldInternalName];
                SaveFieldSetting(fieldName, fieldInternalName, field.Value, scope, fieldType);
            }
        }

        internal void SaveFieldSetting(string name, string internalName, bool isChecked, Scope scope, SPFieldType type)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                // Existing entries for this list are fetched first. The web URL, list title and
                // site id are read from the context before the root web is opened.
                SPListItemCollection items = GetHelperItems();
                Guid rootSiteId = SPContext.Current.Site.ID;
                string webUrl = SPContext.Current.Web.ServerRelativeUrl;
                string listName = SPContext.Current.Web.Lists[CurrentListId].Title;
                using (SPSite rootSite = new SPSite(rootSiteId))
                {
                    using (SPWeb rootWeb = rootSite.RootWeb)
                    {
                        rootWeb.AllowUnsafeUpdates = true;
                        SPList list = rootWeb.Lists["Prirador Custom Identifier Storage list"];
                        var exists = false;
                        foreach (SPListItem item in items)
                        {
                            if (item["ListId"].Equals(this.CurrentListId.ToString()) &&
                                item["InternalName"].ToString() == internalName)
                            {
                                #region Set properties
                                // An unchecked field deletes its entry; a checked one has the
                                // chosen scope written onto it.
                                if (!isChecked)
                                {
                                    list.Items[item.UniqueId].Delete();
                                }
                                else
                                {
                                    if (!item["Scope"].ToString().Equals(scope))
                                    {
                                        SPListItem editItem = list.Items[item.UniqueId];
                                        editItem["Scope"] = scope.ToString();
                                        editItem.Update();
                                    }
                                }
                                exists = true;
                                break;
                                #endregion Set properties
                            }
                        }
                        // A new entry is added only for a checked field with none stored. Its
                        // WebUrl, ListName, InternalName and ColumnType are the values
                        // CustomMaskEventReceiver matches for Web and Site scope.
                        if (!exists && isChecked)
                        {
                            #region Add settings
                            SPListItem removeItem = list.Items.Add();
                            removeItem["WebUrl"] = webUrl;
                            removeItem["ListId"] = this.CurrentListId.ToString();
                            removeItem["ListName"] = listName;
                            removeItem["ColumnName"] = name;
                            removeItem["InternalName"] = internalName;
                            removeItem["ColumnType"] = type.ToString();
                            removeItem["Scope"] = scope.ToString();
                            removeItem.Update();
                            #endregion Add settings
                        }
                        rootWeb.AllowUnsafeUpdates = false;
                    }
                }
            });
        }

        #endregion Protected Methods
    }
}
