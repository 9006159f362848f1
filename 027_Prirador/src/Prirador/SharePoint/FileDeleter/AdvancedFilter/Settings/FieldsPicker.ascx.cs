/*
 * Lets a user move list fields between a drop-down of available fields and a list box of chosen
 * ones, and converts the chosen set to and from a semicolon-separated string of internal names.
 * LoadFields fills the drop-down from SourceList, so SourceList must be set and LoadFields called
 * before SetSelectedValues can match anything. The Add and Remove buttons move the selected entry
 * between the two controls on postback. GetClientIdScript exposes each control's client id to page
 * script.
 */
using System;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Prirador.SharePoint.FileDeleter.Helpers;

namespace Prirador.SharePoint.FileDeleter.AdvancedFilter.Settings
{
    public class FieldsPicker : UserControl
    {
        protected DropDownList ddlSource;
        protected ListBox lbSelected;
        protected Button btnAdd;
        protected Button btnRemove;

        /// <summary>
        /// Need set current list
        /// </summary>
        internal SPList SourceList { get; set; }

        protected override void OnInit(EventArgs e)
        {
            // Handlers and localized button labels are attached during init, so the click events
            // are wired before postback events are raised.
            base.OnInit(e);

            InitializeInternalDelegate();
            LoadDefaultControlName();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
        }

        /// <summary>
        /// Load default property for Add/Remove button
        /// </summary>
        private void LoadDefaultControlName()
        {
            btnAdd.Text = ResourceHelper.GetLocalizedString("Title_FieldsPickerAdd");
            btnRemove.Text = ResourceHelper.GetLocalizedString("Title_FieldsPickerRemove");
        }

        /// <summary>
        /// Set delegate for event OnClick
        /// </summary>
        private void InitializeInternalDelegate()
        {
            btnAdd.Click += new EventHandler(OnAddHandler);
            btnRemove.Click += new EventHandler(OnRemoveHandler);
        }

        /// <summary>
        /// Transfer item from one control to other control
        /// </summary>
        /// <param name="item">item for transfer</param>
        /// <param name="listControl">list control that receives the item</param>
        private void TransferItemToOtherList(ListItem item, ListControl listControl)
        {
            // Clearing the receiver's current selection first keeps it from holding two selected
            // entries, since the moved item still carries Selected = true.
            ListItem selectedTarget = listControl.SelectedItem;

            // Clear selected item from List Control
            if (selectedTarget != null)
            {
                selectedTarget.Selected = false;
            }

            listControl.Items.Add(item);
        }

        /// <summary>
        /// Remove field from selected list and add it in source control
        /// </summary>
        private void OnRemoveHandler(object sender, EventArgs e)
        {
            ListItem item = lbSelected.SelectedItem;
            if (item == null)
            {
                return;
            }

            // The item leaves the list box before it is added to the drop-down, so it never
            // appears in both.
            lbSelected.Items.Remove(item);
            TransferItemToOtherList(item, ddlSource);
        }

        /// <summary>
        /// Add field for process this field on all child item
        /// </summary>
        private void OnAddHandler(object sender, EventArgs e)
        {
            ListItem item = ddlSource.SelectedItem;
            if (item == null)
            {
                return;
            }

            ddlSource.Items.Remove(item);
            TransferItemToOtherList(item, lbSelected);
        }

        /// <summary>
        /// Get all content from selected list
        /// </summary>
        /// <returns>Return string where separator it's ';' character</returns>
        internal string GetSelectedValues()
        {
            if (lbSelected.Items.Count == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            foreach (ListItem item in lbSelected.Items)
            {
                sb.Append(item.Value);
                sb.Append(";");
            }

            // Drops the final separator: values "Title" and "Author" give "Title;Author".
            sb.Remove(sb.Length - 1, 1);
            return sb.ToString();
        }

        /// <summary>
        /// Parse string for updating selected list
        /// </summary>
        internal void SetSelectedValues(string content)
        {
            // The list box is emptied first, so a null or empty string leaves nothing selected.
            // Items previously in the list box are not returned to the drop-down here.
            lbSelected.Items.Clear();
            if (string.IsNullOrEmpty(content))
            {
                return;
            }

            var lcnName = content.Split(';');
            if (lcnName.Length == 0)
            {
                return;
            }

            // Matching is exact and case-sensitive against internal names, and names with no
            // drop-down entry are ignored. Matches are only copied here because the drop-down
            // collection cannot change while it is enumerated; the next loop removes them
            // afterwards.
            foreach (ListItem item in ddlSource.Items)
            {
                for (int i = 0; i < lcnName.Length; i++)
                {
                    if (item.Value.Equals(lcnName[i]))
                    {
                        TransferItemToOtherList(item, lbSelected);
                        break;
                    }
                }
            }

            foreach (ListItem item in lbSelected.Items)
            {
                ddlSource.Items.Remove(item);
            }
        }

        internal void LoadFields()
        {
            if (SourceList == null)
            {
                return;
            }

            SPFieldCollection spFL = SourceList.Fields;
            foreach (SPField field in spFL)
            {
                // Hidden fields and the ID, FileRef and UniqueId fields are never offered.
                if (!field.Hidden && !field.Title.Equals("ID") && !field.InternalName.Equals("FileRef") && !field.InternalName.Equals("UniqueId"))
                {
                    // When a display title is already listed, a later field with the same title is
                    // shown by its internal name instead, so two fields titled "Status" appear
                    // once as "Status" and once under the second field's internal name.
                    if (ddlSource.Items.FindByText(field.Title) == null)
                    {
                        ddlSource.Items.Add(new ListItem(field.Title, field.InternalName));
                        continue;
                    }

                    ddlSource.Items.Add(new ListItem(field.InternalName, field.InternalName));
                }
            }
        }

        internal string GetClientIdScript()
        {
            var controls = new StringBuilder();
            // Emits one script variable per control, named by its server id and holding its client
            // id, so client code can find the rendered elements.
            controls.Append(string.Format("var {0} = \"{1}\";", ddlSource.ID, ddlSource.ClientID));
            controls.Append(string.Format("var {0} = \"{1}\";", lbSelected.ID, lbSelected.ClientID));
            controls.Append(string.Format("var {0} = \"{1}\";", btnAdd.ID, btnAdd.ClientID));
            controls.Append(string.Format("var {0} = \"{1}\";", btnRemove.ID, btnRemove.ClientID));
            return controls.ToString();
        }
    }
}
