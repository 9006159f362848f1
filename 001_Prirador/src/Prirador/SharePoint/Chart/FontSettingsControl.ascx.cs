/*
 * Edits font settings (size, colour and an optional X/Y text position) for a chart element.
 * Captions, current values and visibility flags are kept in ViewState so they survive postbacks;
 * the caller sets them before the control's first PreRender. On that first PreRender BindControls
 * copies the stored values into the text boxes and colour picker and sets IsBound, so later
 * postbacks keep what the user typed, while ApplyTitles sets the captions on every PreRender.
 * BuildSettings reads the edited controls back into a dictionary that holds only keys with
 * meaningful values.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.Chart
{
    public class FontSettingsControl : System.Web.UI.UserControl
    {
        protected Literal ltControlTitle;
        protected Literal ltFontSize;
        protected TextBox tbFontSize;
        /// <summary>
        /// These panels wrap the optional colour and position sections, and BindControls shows or
        /// hides them from the visibility flags.
        /// </summary>
        protected Panel pnFontColor;
        protected ColorPicker cpFontColor;
        protected Panel pnTextPosition;
        protected Literal ltTextPositionTitle;
        protected Literal ltTextPositionX;
        protected TextBox tbTextPositionX;
        protected Literal ltTextPositionY;
        protected TextBox tbTextPositionY;

        /// <summary>
        /// Each caption property returns an empty string when never set and is read by ApplyTitles.
        /// </summary>
        internal string ControlTitle
        {
            get
            {
                if (ViewState["ControlTitle"] != null)
                    return ViewState["ControlTitle"].ToString();
                else
                    return string.Empty;
            }
            set
            {
                ViewState["ControlTitle"] = value;
            }
        }
        internal string FontSizeTitle
        {
            get
            {
                if (ViewState["FontSizeTitle"] != null)
                    return ViewState["FontSizeTitle"].ToString();
                else
                    return string.Empty;
            }
            set
            {
                ViewState["FontSizeTitle"] = value;
            }
        }
        internal string ColorTitle
        {
            get
            {
                if (ViewState["ColorTitle"] != null)
                    return ViewState["ColorTitle"].ToString();
                else
                    return string.Empty;
            }
            set
            {
                ViewState["ColorTitle"] = value;
            }
        }
        internal string TextPositionTitle
        {
            get
            {
                if (ViewState["TextPositionTitle"] != null)
                    return ViewState["TextPositionTitle"].ToString();
                else
                    return string.Empty;
            }
            set
            {
                ViewState["TextPositionTitle"] = value;
            }
        }
        internal string TextPositionXTitle
        {
            get
            {
                if (ViewState["TextPositionXTitle"] != null)
                    return ViewState["TextPositionXTitle"].ToString();
                else
                    return string.Empty;
            }
            set
            {
                ViewState["TextPositionXTitle"] = value;
            }
        }
        internal string TextPositionYTitle
        {
            get
            {
                if (ViewState["TextPositionYTitle"] != null)
                    return ViewState["TextPositionYTitle"].ToString();
                else
                    return string.Empty;
            }
            set
            {
                ViewState["TextPositionYTitle"] = value;
            }
        }
        /// <summary>
        /// Holds an integer colour value that is passed to cpFontColor.ApplyColor, and returns 0
        /// when unset; the direct cast means only an int stored under this key can be read back.
        /// </summary>
        internal int FontColor
        {
            get
            {
                if (ViewState["FontColor"] != null)
                    return (int)ViewState["FontColor"];
                else
                    return 0;
            }
            set
            {
                ViewState["FontColor"] = value;
            }
        }
        /// <summary>
        /// A value of 0 means unset; BindControls shows an empty text box for 0 or less.
        /// </summary>
        internal int FontSize
        {
            get
            {
                if (ViewState["FontSize"] != null)
                    return (int)ViewState["FontSize"];
                else
                    return 0;
            }
            set
            {
                ViewState["FontSize"] = value;
            }
        }
        /// <summary>
        /// For TextPositionX and TextPositionY, 0 means no offset and is shown as an empty text
        /// box.
        /// </summary>
        internal int TextPositionX
        {
            get
            {
                if (ViewState["TextPositionX"] != null)
                    return (int)ViewState["TextPositionX"];
                else
                    return 0;
            }
            set
            {
                ViewState["TextPositionX"] = value;
            }
        }
        internal int TextPositionY
        {
            get
            {
                if (ViewState["TextPositionY"] != null)
                    return (int)ViewState["TextPositionY"];
                else
                    return 0;
            }
            set
            {
                ViewState["TextPositionY"] = value;
            }
        }
        /// <summary>
        /// Kept in ViewState so the one-time binding in OnPreRender does not run again on postbacks
        /// and overwrite user edits.
        /// </summary>
        internal bool IsBound
        {
            get
            {
                if (ViewState["IsBound"] != null)
                    return (bool)ViewState["IsBound"];
                else
                    return false;
            }
            set
            {
                ViewState["IsBound"] = value;
            }
        }
        /// <summary>
        /// Defaults to hidden, unlike FontColorVisible, which defaults to shown.
        /// </summary>
        internal bool TextPositionVisible
        {
            get
            {
                if (ViewState["TextPositionVisible"] != null)
                    return (bool)ViewState["TextPositionVisible"];
                else
                    return false;
            }
            set
            {
                ViewState["TextPositionVisible"] = value;
            }
        }
        internal bool FontColorVisible
        {
            get
            {
                if (ViewState["FontColorVisible"] != null)
                    return (bool)ViewState["FontColorVisible"];
                else
                    return true;
            }
            set
            {
                ViewState["FontColorVisible"] = value;
            }
        }
        /// <summary>
        /// Returns an empty dictionary when tbFontSize is null; otherwise it holds only the keys
        /// whose values pass the checks below.
        /// </summary>
        internal Dictionary<string, object> BuildSettings()
        {
            Dictionary<string, object> properties = new Dictionary<string, object>();
            if (tbFontSize != null)
            {
                int fontsize = 0;
                // For example "12" adds FontSize 12, while "", "abc", "0" or "-3" add nothing.
                if (int.TryParse(tbFontSize.Text, out fontsize)&&fontsize>0)
                {
                    properties.Add("FontSize", fontsize);
                }

                if (FontColorVisible)
                {
                    // The picker's RGB string is converted to hex and then to an integer colour
                    // through ChartHelper, and the colour is added only when its section is
                    // visible.
                    int fontColor = ChartHelper.HexToArgb(ChartHelper.RgbStringToHex(cpFontColor.GetRgbString()));
                    properties.Add("FontColor", fontColor);
                }
                if (TextPositionVisible)
                {
                    int textPositionX = 0;
                    // Input is trimmed before parsing, zero offsets are left out and negative ones
                    // are kept, e.g. " -5 " adds -5.
                    if (int.TryParse(tbTextPositionX.Text.Trim(), out textPositionX)
                        &&textPositionX!=0)
                        properties.Add("TextPositionX", textPositionX);
                    int textPositionY = 0;
                    if (int.TryParse(tbTextPositionY.Text.Trim(), out textPositionY)
                        && textPositionY != 0)
                        properties.Add("TextPositionY", textPositionY);
                }
            }
            return properties;
        }
        /// <summary>
        /// Loads the controls from the stored values using the same zero-means-empty rules that
        /// BuildSettings applies in reverse.
        /// </summary>
        internal void BindControls()
        {
            if(FontSize>0)
                tbFontSize.Text = FontSize.ToString();
            else
                tbFontSize.Text = string.Empty;
            cpFontColor.ApplyColor(FontColor);
            if(TextPositionX!=0)
                tbTextPositionX.Text = TextPositionX.ToString();
            else
                tbTextPositionX.Text = string.Empty;
            if (TextPositionY != 0)
                tbTextPositionY.Text = TextPositionY.ToString();
            else
                tbTextPositionY.Text = string.Empty;

            pnTextPosition.Visible = TextPositionVisible;
            pnFontColor.Visible = FontColorVisible;
        }
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Captions are applied on every request, whereas values are bound only once.
            ApplyTitles();
            if (!IsBound)
            {
                BindControls();
                IsBound = true;
            }
        }
        /// <summary>
        /// Copies the caption properties into the literals and the colour picker's caption.
        /// </summary>
        internal void ApplyTitles()
        {
            ltFontSize.Text = FontSizeTitle;
            ltControlTitle.Text = ControlTitle;
            ltTextPositionTitle.Text = TextPositionTitle;
            ltTextPositionX.Text = TextPositionXTitle;
            ltTextPositionY.Text = TextPositionYTitle;
            cpFontColor.SelectColorCaption = ColorTitle;
        }
    }
}
