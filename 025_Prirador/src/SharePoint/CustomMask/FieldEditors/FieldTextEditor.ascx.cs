/*
 * Editor for a text part of a mask. LoadProperties copies a MaskDescriptor into backing
 * properties, and OnLoad copies those into the controls only when IsNew is true, so LoadProperties
 * must run before load for the values to appear. The Editable checkbox toggles visibility of the
 * pattern, maximum length and width inputs. GetMaskValue reads the controls back into a new
 * MaskDescriptor and keeps pattern, length and width only when the part is editable.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.CustomMask.FieldEditors
{
    public class FieldTextEditor : FieldEditorBase
    {
        /// <summary>
        /// These fields are protected so that the markup's controls with matching IDs bind to them.
        /// </summary>
        protected TextBox tbxText;
        protected TextBox tbxMaxLength;
        protected TextBox tbxPattern;
        protected TextBox tbxTextColor;
        protected Panel pnlEditable;
        protected Label lblMaxLength;
        protected Label lblPattern;
        protected CheckBox cbEditable;
        protected Label lblTextBoxWidth;
        protected TextBox tbxTextBoxWidth;

        /// <summary>
        /// Defaults used when no descriptor is loaded: text 'Text', an empty pattern, black color,
        /// zero length and width, not editable.
        /// </summary>
        private string _text = "Text";
        public int TextBoxWidth
        {
            get
            {
                return _tbxWidth;
            }
            set
            {
                _tbxWidth = value;
            }
        }
        public string Text
        {
            get
            {
                return _text;
            }

            set
            {
                _text = value;
            }
        }
        private string _pattern = string.Empty;
        public string Pattern
        {
            get
            {
                return _pattern;
            }

            set
            {
                _pattern = value;
            }
        }
        private string _textColor = "#000000";
        public string TextColor
        {
            get
            {
                return _textColor;
            }

            set
            {
                _textColor = value;
            }
        }

        private int _maxLength;
        public int MaxLength
        {
            get
            {
                return _maxLength;
            }

            set
            {
                _maxLength = value;
            }
        }

        private bool _editable;
        public bool Editable
        {
            get
            {
                return _editable;
            }

            set
            {
                _editable = value;
            }
        }

        private int _tbxWidth;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // The handler is wired in OnInit so that it is in place before postback change events
            // are raised. CheckedChanged fires when the box's state differs from the previous
            // request.
            cbEditable.CheckedChanged += new EventHandler(cbEditable_CheckedChanged);
        }

        protected override void OnLoad(EventArgs e)
        {
            // When IsNew is false, the controls keep whatever the markup, view state or postback
            // gave them.
            if (IsNew)
            {
                tbxText.Text = this.Text;
                tbxPattern.Text = this.Pattern;
                tbxTextColor.Text = this.TextColor;
                tbxMaxLength.Text = this.MaxLength.ToString();
                cbEditable.Checked = this.Editable;
                SetControlsEnablisg(cbEditable.Checked);
                if (cbEditable.Checked)
                {
                    // The width box is filled only for editable parts; otherwise it keeps its
                    // existing text.
                    tbxTextBoxWidth.Text = this.TextBoxWidth.ToString();
                }
            }
        }

        private void cbEditable_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox chb = sender as CheckBox;
            SetControlsEnablisg(chb.Checked);
        }
        /// <summary>
        /// pnlEditable and the pattern, length and width inputs, with their labels, all share one
        /// visibility flag.
        /// </summary>
        void SetControlsEnablisg(bool enableFlag)
        {
            pnlEditable.Visible = enableFlag;
            tbxPattern.Visible = enableFlag;
            lblPattern.Visible = enableFlag;
            tbxMaxLength.Visible = enableFlag;
            lblMaxLength.Visible = enableFlag;
            lblTextBoxWidth.Visible = enableFlag;
            tbxTextBoxWidth.Visible = enableFlag;
        }
        public override void LoadProperties(MaskDescriptor fieldMask)
        {
            // A null descriptor leaves the defaults in place.
            if (fieldMask != null)
            {
                this.Text = fieldMask.Text;
                this.Pattern = fieldMask.TextPattern;
                this.TextColor = fieldMask.TextColor;
                this.MaxLength = fieldMask.MaxLength;
                this.Editable = fieldMask.Editable;
                this.TextBoxWidth = fieldMask.TextBoxWidth;
            }
        }
        public override MaskDescriptor GetMaskValue()
        {
            MaskDescriptor md = new MaskDescriptor(FieldEditorTypeEnum.Text);
            md.Text = tbxText.Text;
            md.TextPattern = cbEditable.Checked ? tbxPattern.Text : "";
            md.TextColor = tbxTextColor.Text;
            // When editable, a maximum length that fails to parse is stored as 0; non-editable parts
            // store 0.
            int maxLength = 0;
            if (cbEditable.Checked)
                int.TryParse(tbxMaxLength.Text, out maxLength);
            md.MaxLength = maxLength;
            md.Editable = cbEditable.Checked;
            if (cbEditable.Checked)
            {
                int TextBoxWidth;
                // Width text that is not numeric parses to 0.
                int.TryParse(tbxTextBoxWidth.Text, out TextBoxWidth);
                md.TextBoxWidth = TextBoxWidth;
            }
            else
                md.TextBoxWidth = 0;
            return md;
        }
    }
}
