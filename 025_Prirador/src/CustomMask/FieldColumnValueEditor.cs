/*
 * Edits one mask part whose value comes from an existing column of the current list, shown in a
 * chosen text color. LoadProperties copies the column and color from a MaskDescriptor, and OnLoad,
 * only when IsNew is set, binds the list's visible fields to the dropdown and preselects that
 * column. GetMaskValue builds a new ExistingColumnValue descriptor from whatever is currently
 * selected and typed.
 */
namespace Prirador.CustomMask
{
    using System;
    using System.Collections.Generic;
    using System.Web.UI.WebControls;
    using Microsoft.SharePoint;

    public class FieldColumnValueEditor : FieldEditorBase
    {
        protected Label lblColumnName;
        protected DropDownList ddlColumnName;
        protected Label lblTextColor;
        protected TextBox tbxTextColor;
        private string columnName = string.Empty;
        /// <summary>
        /// Black is the default until LoadProperties supplies a color.
        /// </summary>
        private string textColor = "#000000";

        public string ColumnName
        {
            get
            {
                return this.columnName;
            }
            set
            {
                this.columnName = value;
            }
        }

        public string TextColor
        {
            get
            {
                return this.textColor;
            }
            set
            {
                this.textColor = value;
            }
        }
        /// <summary>
        /// A null descriptor leaves the defaults in place. The values reach the inputs only if this
        /// runs before OnLoad, because OnLoad copies them into the controls.
        /// </summary>
        public override void LoadProperties(MaskDescriptor fieldMask)
        {
            if (fieldMask != null)
            {
                this.ColumnName = fieldMask.ExistingColumnName;
                this.TextColor = fieldMask.TextColor;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            if (this.IsNew)
            {
                SPList list = SPContext.Current.List;
                string columnName = null;
                // When present, the "Field" query value is URL-decoded and passed to
                // GetVisibleFields; otherwise null is passed.
                if (Request["Field"] != null)
                {
                    // edit mode
                    columnName = System.Web.HttpUtility.UrlDecode(Request["Field"]);
                }

                List<SPField> listFiele = list.GetVisibleFields(columnName, false);
                // Sorted by Title using culture-sensitive string comparison. The dropdown shows
                // Title but posts InternalName.
                listFiele.Sort((first, second) => first.Title.CompareTo(second.Title));
                this.ddlColumnName.DataSource = listFiele;                
                this.ddlColumnName.DataTextField = "Title";
                this.ddlColumnName.DataValueField = "InternalName";
                this.ddlColumnName.DataBind();

                // Preselects by internal name. If nothing matches, the first bound item stays
                // selected.
                ListItem item = this.ddlColumnName.Items.FindByValue(this.ColumnName);
                if (item != null)
                {
                    this.ddlColumnName.ClearSelection();
                    item.Selected = true;
                }

                this.tbxTextColor.Text = this.TextColor;
            }
        }

        public override MaskDescriptor GetMaskValue()
        {
            MaskDescriptor returnValue = new MaskDescriptor(FieldEditorTypeEnum.ExistingColumnValue);
            returnValue.ExistingColumnName = this.ddlColumnName.SelectedValue;
            // The color text is copied exactly as typed.
            returnValue.TextColor = tbxTextColor.Text;

            return returnValue;
        }
    }
}
