/*
 * Number segment of a mask. SetValues picks a number to show and formats it with Mask.Format: the
 * saved value, one more than the counter read for the existing column, or the descriptor's fixed
 * Number. It then applies the case and places the text in a text box or label. For an editable
 * segment GetValue returns the text box text. Otherwise it derives the number again, taking
 * NextCounterValue on new forms and on edit forms whose counter column is empty, and parsing the
 * label in the other paths. ExistingColumnInternalName and ExistingColumnValue must be set before
 * these calls for the counter paths to apply.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;

namespace Prirador.CustomMask.MaskEditors
{
    class NumberEditor : EditorBase
    {
        TextBox _txbNumberText;
        Label _lblNumberText;
        /// <summary>
        /// These two properties identify the counter passed to the counter functions. Both default
        /// to "".
        /// </summary>
        public string ExistingColumnValue { get { return _existingColumnValue; } set { _existingColumnValue = value; } }
        public string ExistingColumnInternalName { get { return _existingColumnInternalName; } set { _existingColumnInternalName = value; } }


        string _existingColumnValue = string.Empty, _existingColumnInternalName = string.Empty;

        public NumberEditor(MaskDescriptor descriptor) { Mask = descriptor; }

        public override void SetValues(string p, string fieldCase)
        {
            this.Controls.Clear();

            WebControl control = null;
            string numberText = string.Empty;

            if (p != null)
            {
                // The saved value is parsed as an Int32 and reformatted. For example, p "7" with
                // Format "000" gives "007". Text that is not a plain integer throws
                // FormatException.
                int newNumber = Int32.Parse(p);
                numberText = newNumber.ToString(Mask.Format);
            }
            else if (Mask.AutoIncrement)
            {
                Guid webId = SPContext.Current.Web.ID, siteId = SPContext.Current.Site.ID, listId = SPContext.Current.List.ID;
                string listName = SPContext.Current.List.Title;
                if (!string.IsNullOrEmpty(ExistingColumnInternalName))
                {
                    // Shows the value ReadCounterValue returns plus one. For example, 41 with
                    // Format "00000" gives "00042".
                    int newNumber = Extensions.ReadCounterValue(siteId, listId, listName, ExistingColumnInternalName, ExistingColumnValue) + 1;
                    numberText = newNumber.ToString(Mask.Format);
                }
                else
                {
                    // Without a counter column, even with AutoIncrement set, the fixed Number from
                    // the descriptor is shown.
                    int newNumber = Mask.Number;
                    numberText = newNumber.ToString(Mask.Format);
                }
            }
            else
            {
                int newNumber = Mask.Number;
                numberText = newNumber.ToString(Mask.Format);
            }
            // Case is applied after formatting, so it only affects letters produced by the format.
            numberText = numberText.SetFieldCase(fieldCase);

            if (Mask.Editable == true)
            {
                _txbNumberText = new TextBox();
                if (Mask.TextBoxWidth > 0) _txbNumberText.Width = Unit.Pixel(Mask.TextBoxWidth);
                _txbNumberText.Text = numberText;
                control = _txbNumberText;
            }
            else
            {
                _lblNumberText = new Label();
                _lblNumberText.Text = HttpUtility.HtmlEncode(numberText);
                control = _lblNumberText;
            }
            control.ID = this.ID + "NumberEditor";
            control.Font.Names = new string[] { "Verdana", "sans-serif" };
            control.Font.Size = FontUnit.Point(8);
            SetForeColor(control, Mask.TextColor);
            this.Controls.Add(control);
        }

        protected override void OnLoad(EventArgs e)
        {
            if (Mask.Editable == false)
            {
                Label lblNumber = (Label)this.FindControl(this.ID + "NumberEditor");
                lblNumber.Text = lblNumber.Text;
            }
        }

        public override string GetValue()
        {
            if (Mask.Editable == true) return _txbNumberText.Text;

            // The parent must be a PreviewControl, and its ControlMode chooses between the edit
            // and new handling.
            SPControlMode controlMode = ((PreviewControl)this.Parent).ControlMode;
            // In the counter path with a control mode other than Edit or New, such as Display, the
            // result stays 1.
            int currentNumber = 1;


            if (Mask.AutoIncrement)
            {
                Guid webId = SPContext.Current.Web.ID, siteId = SPContext.Current.Site.ID, listId = SPContext.Current.List.ID;
                string listName = SPContext.Current.List.Title;
                if (!string.IsNullOrEmpty(ExistingColumnInternalName))
                {
                    if (controlMode == SPControlMode.Edit)
                    {
                        SPListItem itm = SPContext.Current.ListItem;
                        Guid fld = itm.Fields.GetFieldByInternalName(ExistingColumnInternalName).Id;
                        // In edit mode, an item that already has a value in the counter column
                        // keeps the number shown in the label. An empty column takes the next
                        // counter value instead.
                        if (itm[fld] != null)
                        {
                            // The label holds text formatted with Mask.Format, so parsing succeeds
                            // only when that format yields plain digits. For example, "00042"
                            // parses to 42.
                            currentNumber = int.Parse(HttpUtility.HtmlDecode(this._lblNumberText.Text)); //saved number
                        }
                        else
                        {
                            currentNumber = Extensions.NextCounterValue(siteId, listId, listName, ExistingColumnInternalName, ExistingColumnValue);
                        }
                    }
                    else if (controlMode == SPControlMode.New)
                    {
                        currentNumber = Extensions.NextCounterValue(siteId, listId, listName, ExistingColumnInternalName, ExistingColumnValue);
                    }
                }
                else
                {
                    currentNumber = int.Parse(HttpUtility.HtmlDecode(this._lblNumberText.Text));
                }
            }
            else
            {
                currentNumber = int.Parse(HttpUtility.HtmlDecode(this._lblNumberText.Text));
            }
            // Reformatting makes the result match what SetValues displayed; for example, 42 with
            // "00000" gives "00042".
            return currentNumber.ToString(Mask.Format);
        }

        public override void Validate(string value)
        {
            this.ErrorMessage = string.Empty;
            int iv;
            // Any text Int32.TryParse rejects fails, including "" and a grouped value such as
            // "1,000".
            if (!Int32.TryParse(value, out iv))
            {
                this.ErrorMessage += "The value of this field is not a valid number.";
            }

            IsValid = string.IsNullOrEmpty(ErrorMessage);
        }
    }
}
