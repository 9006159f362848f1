/*
 * Server-side half of a two-list field chooser. A drop-down holds the available fields and a list
 * box the chosen ones, with Add and Remove buttons moving the selected entry between them; values
 * are field internal names. SetSelectedValues only finds names already in the drop-down, so
 * SourceList must be set and LoadSourceFields run first. GetSelectedValues returns the chosen
 * names as one ';'-separated string, the separator GenerateViewFields splits on. GetClientIdScript
 * exposes the rendered control IDs to client script.
 */
namespace Prirador.SharePoint.FileCopyMove.AdvancedFilter.Settings
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Web.UI.WebControls;
    using Prirador.SharePoint.FileCopyMove.Helpers;

    public class FieldsPicker : System.Web.UI.UserControl
    {
        protected System.Web.UI.WebControls.DropDownList ddlSource;
        protected System.Web.UI.WebControls.ListBox lbSelected;
        protected System.Web.UI.WebControls.Button btnAdd;
        protected System.Web.UI.WebControls.Button btnRemove;

        private SPList list;
        internal SPList SourceList
        {
            get { return list; }
            set { list = value; }
        }

        #region events

        /// <summary>
        /// Handlers are attached in OnInit so button clicks raised during postback processing reach
        /// them.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            
            RegistryEvents();
            LocalizeControl();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }

        private void LocalizeControl()
        {
            btnAdd.Text = ResourceHelper.GetLocalizedString("Title_FieldsPickerAdd");
            btnRemove.Text = ResourceHelper.GetLocalizedString("Title_FieldsPickerRemove");
        }

        private void RegistryEvents()
        {
            btnAdd.Click += new EventHandler(btnAdd_Click);
            btnRemove.Click += new EventHandler(btnRemove_Click);
        }

        /// <summary>
        /// The target control's current selection is cleared before adding, because the moved item
        /// keeps its Selected flag. A DropDownList with two selected items throws at render, as
        /// does a ListBox in single-selection mode.
        /// </summary>
        private void SwapSelectedFirst(ListItem item, ListControl srv)
        {
            // remove selected in first list
            ListItem unselectedItem = srv.SelectedItem;
            if (unselectedItem != null)
            {
                unselectedItem.Selected = false;
            }

            srv.Items.Add(item);
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            ListItem item = lbSelected.SelectedItem;

            if (item == null)
            {
                return;
            }

            // The item is removed from its current control before being added to the other, so it
            // sits in only one of the two.
            lbSelected.Items.Remove(item);
            SwapSelectedFirst(item, ddlSource);
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            ListItem item = ddlSource.SelectedItem;

            if (item == null)
            {
                return;
            }

            ddlSource.Items.Remove(item);
            SwapSelectedFirst(item, lbSelected);
        }

        #endregion

        #region bindings

        /// <summary>
        /// Example: entries with values "Title" and "Author" give "Title;Author", with the trailing
        /// separator cut off. An empty list box returns an empty string before Remove could run on
        /// an empty builder.
        /// </summary>
        internal string GetSelectedValues()
        {
            if (lbSelected.Items.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            foreach (ListItem item in lbSelected.Items)
            {
                sb.Append(item.Value);
                sb.Append(";");
            }

            sb.Remove(sb.Length - 1, 1);
            return sb.ToString();
        }

        /// <summary>
        /// Only names matching a drop-down value are moved; unknown names are dropped. The list box
        /// follows the drop-down's order rather than the string's order. Clearing the list box does
        /// not return its old entries to the drop-down.
        /// </summary>
        internal void SetSelectedValues(string FieldNames)
        {
            lbSelected.Items.Clear();
            if (string.IsNullOrEmpty(FieldNames))
            {
                return;
            }

            string[] options = FieldNames.Split(';');
            if (options.Length == 0)
            {
                return;
            }

            foreach (ListItem item in ddlSource.Items)
            {
                for (int i = 0; i < options.Length; i++)
                {
                    if (item.Value.Equals(options[i]))
                    {
                        SwapSelectedFirst(item, lbSelected);
                        break;
                    }
                }
            }

            // Removal runs as a second pass because removing from ddlSource.Items while the first
            // loop enumerates it would throw.
            foreach (ListItem item in lbSelected.Items)
            {
                ddlSource.Items.Remove(item);
            }
        }

        internal void LoadSourceFields()
        {
            if (this.list == null)
            {
                return;
            }

            foreach (SPField field in list.Fields)
            {
                // Hidden fields, the field titled ID, FileRef and UniqueId are left out; the
                // service adds those last three itself for non-library lists.
                if (field.Hidden ||
                    field.Title.Equals("ID") ||
                    field.InternalName.Equals("FileRef") ||
                    field.InternalName.Equals("UniqueId"))
                {
                    continue;
                }

                // When a display title is already in the drop-down, the later field is shown by
                // its internal name, so two entries never share the same text. For example, a
                // second field titled "Status" appears under its internal name, while the value is
                // the internal name either way.
                if (ddlSource.Items.FindByText(field.Title) == null)
                {
                    ddlSource.Items.Add(new ListItem(field.Title, field.InternalName));
                }
                else
                {
                    ddlSource.Items.Add(new ListItem(field.InternalName, field.InternalName));
                }
            }
        }

        /// <summary>
        /// Emits one JavaScript variable per control, named after its server ID and holding its
        /// rendered ClientID, e.g. var ddlSource = "&lt;client id&gt;";.
        /// </summary>
        internal string GetClientIdScript()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("var {0} = \"{1}\";", ddlSource.ID, ddlSource.ClientID));
            sb.Append(string.Format("var {0} = \"{1}\";", lbSelected.ID, lbSelected.ClientID));
            sb.Append(string.Format("var {0} = \"{1}\";", btnAdd.ID, btnAdd.ClientID));
            sb.Append(string.Format("var {0} = \"{1}\";", btnRemove.ID, btnRemove.ClientID));
            return sb.ToString();
        }
        #endregion
    }
}
