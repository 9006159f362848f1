/*
 * Edits a date/time mask part through a format dropdown, an optional custom pattern box, a text
 * color box, and an editable checkbox with a width box. LoadProperties copies a MaskDescriptor
 * into the properties and sets IsNew from its LoadPropperty flag. OnLoad copies those properties
 * into the inputs only when IsNew is true. GetMaskValue reads the inputs back into a new DateTime
 * descriptor.
 */
namespace Prirador.SharePoint.CustomMask.FieldEditors
{
    using System;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;

    public class FieldDateTimeEditor : FieldEditorBase
    {
        protected DropDownList ddlFormat;
        protected TextBox tbxCustomFormat;
        protected TextBox tbxTextColor;
        protected Label lblTextBoxWidth;
        protected TextBox tbxTextBoxWidth;
        protected CheckBox cbEditable;

        /// <summary>
        /// These defaults apply when no descriptor was loaded: black text, width 0, not editable.
        /// </summary>
        private bool _editable = false;
        private string _format = string.Empty;
        private string _customFormat = string.Empty;
        private string _textColor = "#000000";
        private int _textBoxWidth = 0;

        public int TextBoxWidth
        {
            get { return this._textBoxWidth; }
            set { this._textBoxWidth = value; }
        }

        public string Format
        {
            get { return this._format; }
            set { this._format = value; }
        }

        public string CustomFormat
        {
            get { return this._customFormat; }
            set { this._customFormat = value; }
        }

        public string TextColor
        {
            get { return this._textColor; }
            set { this._textColor = value; }
        }

        public bool Editable
        {
            get { return this._editable; }
            set { this._editable = value; }
        }

        #region Overrides of FieldEditorBase

        public override void LoadProperties(MaskDescriptor fieldMask)
        {
            if (fieldMask != null)
            {
                this.Format = fieldMask.DateTimeFormat;
                this.CustomFormat = fieldMask.DateTimeCustomFormat;
                this.TextColor = fieldMask.TextColor;
                this.Editable = fieldMask.Editable;
                this.TextBoxWidth = fieldMask.TextBoxWidth;
                this.IsNew = fieldMask.LoadPropperty;
            }
        }

        #endregion

        protected override void OnInit(EventArgs e)
        {
            // Both handlers only change which inputs are visible; the values themselves are read
            // in GetMaskValue.
            this.ddlFormat.SelectedIndexChanged += new EventHandler(ddlFormat_SelectedIndexChanged);
            this.cbEditable.CheckedChanged += new EventHandler(cbEditable_CheckedChanged);
        }

        private void cbEditable_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            this.SetVisible(cb.Checked);
        }

        /// <summary>
        /// The width label and box are shown only while the part is editable, because a width is
        /// kept only in that case.
        /// </summary>
        private void SetVisible(bool isVisible)
        {
            this.tbxTextBoxWidth.Visible = isVisible;
            this.lblTextBoxWidth.Visible = isVisible;
        }

        private void ddlFormat_SelectedIndexChanged(object sender, EventArgs e)
        {
            DropDownList ddl = sender as DropDownList;
            // 'CustomPattern' is the dropdown value that shows the custom pattern box.
            if (ddl.SelectedValue == "CustomPattern")
            {
                this.tbxCustomFormat.Visible = true;
            }
            else
            {
                this.tbxCustomFormat.Visible = false;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // On a postback IsNew is false, so the values the user posted stay in the inputs.
            if (this.IsNew)
            {
                this.tbxTextColor.Text = TextColor;
                this.cbEditable.Checked = this.Editable;
                this.SetVisible(this.cbEditable.Checked);
                if (this.cbEditable.Checked)
                {
                    this.tbxTextBoxWidth.Text = this.TextBoxWidth.ToString();
                }
                // The format is looked up by item text, which matches GetMaskValue storing
                // SelectedItem.Text; the pattern box shows only when that item's value is
                // 'CustomPattern'.
                ListItem item = this.ddlFormat.Items.FindByText(this.Format);
                if (item != null)
                {
                    this.ddlFormat.ClearSelection();
                    item.Selected = true;
                    this.tbxCustomFormat.Visible = item.Value == "CustomPattern";
                    if (this.tbxCustomFormat.Visible)
                    {
                        this.tbxCustomFormat.Text = CustomFormat;
                    }
                }
            }
        }

        public override MaskDescriptor GetMaskValue()
        {
            var mask = new MaskDescriptor(FieldEditorTypeEnum.DateTime);
            mask.DateTimeFormat = this.ddlFormat.SelectedItem.Text;
            // The custom pattern is stored even while its box is hidden.
            mask.DateTimeCustomFormat = this.tbxCustomFormat.Text;
            mask.TextColor = this.tbxTextColor.Text;
            mask.Editable = this.cbEditable.Checked;
            if (this.cbEditable.Checked)
            {
                int txtboxwidth;
                // A width that is not a whole number becomes 0; for example, '120px' gives 0 and
                // '120' gives 120.
                int.TryParse(this.tbxTextBoxWidth.Text, out txtboxwidth);
                mask.TextBoxWidth = txtboxwidth;
            }
            else
            {
                mask.TextBoxWidth = 0;
            }
            return mask;
        }
    }
}
