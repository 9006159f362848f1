/*
 * Provides a settings control for choosing which list fields fast search uses. Fields move one at
 * a time between a drop-down of available fields and a list box of chosen ones. Each option's
 * value is the field's internal name. The chosen fields are saved and restored as a
 * semicolon-separated string. SourceList must be set and PopulateSourceFields must run before
 * SetSelectedFields, because restoring matches against the options already in the drop-down.
 */
using Microsoft.SharePoint;
using System;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.Helpers;

namespace Prirador.SharePoint.BulkEdit.AdvancedFilter.Settings
{
    public class FieldsPicker : UserControl
    {
        protected DropDownList ddlSource;
        protected ListBox lbSelected;
        protected Button btnAdd;
        protected Button btnRemove;

        SPList _list;
        internal SPList SourceList
        {
            get { return _list; }
            set { _list = value; }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            RegisterHandlers();

            InitLabels();
        }

        protected override void OnPreRender(EventArgs e)
        {

            base.OnPreRender(e);
        }

        private void InitLabels()
        {
            btnAdd.Text = ResourceHelper.GetLocalizedString("Title_FieldsPickerAdd");
            btnRemove.Text = ResourceHelper.GetLocalizedString("Title_FieldsPickerRemove");
        }

        private void RegisterHandlers()
        {
            btnAdd.Click += new EventHandler(btnAdd_Click);
            btnRemove.Click += new EventHandler(btnRemove_Click);
        }

        /// <summary>
        /// The moved item is still marked selected, so the target's current selection is cleared
        /// first. This keeps a single selected item, which a DropDownList requires when it renders.
        /// </summary>
        private void insert(ListItem li, ListControl lc)
        {
            ListItem selectedItem = lc.SelectedItem;
            if (selectedItem != null)
            {
                selectedItem.Selected = false;
            }
            lc.Items.Add(li);
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            ListItem selectedItem = lbSelected.SelectedItem;
            if (selectedItem == null)
                return;
            lbSelected.Items.Remove(selectedItem);
            insert(selectedItem, ddlSource);
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            ListItem selectedItem = ddlSource.SelectedItem;
            if (selectedItem == null)
                return;
            ddlSource.Items.Remove(selectedItem);
            insert(selectedItem, lbSelected);
        }

        /// <summary>
        /// Joins the chosen internal names in list-box order. For example, Title and Status give
        /// "Title;Status". An empty list box gives an empty string.
        /// </summary>
        internal string GetSelectedFieldsValue()
        {
            int itemsCount = lbSelected.Items.Count;
            if (itemsCount == 0)
                return String.Empty;

            StringBuilder sb = new StringBuilder();
            foreach (ListItem li in lbSelected.Items)
            {
                sb.Append(li.Value);
                sb.Append(";");
            }
            sb.Remove(sb.Length - 1, 1);

            return sb.ToString();
        }

        /// <summary>
        /// Moves the options whose values appear in the saved string into the list box. They keep
        /// drop-down order, not saved order, and a duplicated name is moved only once.
        /// </summary>
        internal void SetSelectedFields(string fields)
        {
            var lib = lbSelected.Items;
            lib.Clear();
            if (String.IsNullOrEmpty(fields))
                return;

            string[] values = fields.Split(';');
            if (values.Length == 0)
                return;

            foreach (ListItem li in ddlSource.Items)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    if(li.Value.Equals(values[i]))
                    {
                        insert(li, lbSelected);
                        break;
                    }
                }
            }

            // The drop-down is not changed while it is being enumerated. The chosen items are
            // removed from it only afterwards, in this second loop.
            foreach (ListItem li in lbSelected.Items)
            {
                ddlSource.Items.Remove(li);
            }
        }

        /// <summary>
        /// Adds options without clearing the drop-down first, so each call appends the fields
        /// again. ID, FileRef and UniqueId are left out because the search service always requests
        /// them.
        /// </summary>
        internal void PopulateSourceFields()
        {
            if (SourceList == null)
                return;
            foreach (SPField spField in SourceList.Fields)
            {
                if(spField.Hidden || spField.ShowInEditForm == false 
                    || spField.Title.Equals("ID") || spField.InternalName.Equals("FileRef") 
                    || spField.InternalName.Equals("UniqueId"))
                    continue;
                // When a second field has the same title, it is listed under its internal name
                // instead, so the visible texts stay distinct.
                if (ddlSource.Items.FindByText(spField.Title) == null)
                    ddlSource.Items.Add(new ListItem(spField.Title, spField.InternalName));
                else
                    ddlSource.Items.Add(new ListItem(spField.InternalName, spField.InternalName));
            }
        }

        /// <summary>
        /// Emits one JavaScript variable per control, named by its server ID and holding its
        /// ClientID. An example is var ddlSource = "&lt;client id&gt;";.
        /// </summary>
        internal string GetClientScript()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(String.Format("var {0} = \"{1}\";", ddlSource.ID, ddlSource.ClientID));
            sb.Append(String.Format("var {0} = \"{1}\";", lbSelected.ID, lbSelected.ClientID));
            sb.Append(String.Format("var {0} = \"{1}\";", btnAdd.ID, btnAdd.ClientID));
            sb.Append(String.Format("var {0} = \"{1}\";", btnRemove.ID, btnRemove.ClientID));
            return sb.ToString();
        }
    }
}
