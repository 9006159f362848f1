/*
 * Code-behind of a colour picker user control. It shows a repeater of swatch link buttons built
 * from Helpers.colorValues, plus red, green and blue text boxes. Clicking a swatch fills the boxes
 * with its colour. At pre-render the swatch matching the boxes gets a fixed black border, the
 * caption literals are filled, and client script is registered so the preview div follows typed
 * values. Callers set the colour through SetColor and read it back as an rgb() string through
 * getText.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Drawing;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint.Administration;
using Prirador.ClockAndWeather.WebPart.PriradorClockAndWeatherWebPart.controls.utils;
namespace Prirador.ClockAndWeather.WebPart.Templates
{
    public class ColorPicker : UserControl
    {
        #region Fields
        /// <summary>
        /// The fixed key lets the shared picker script be registered once per page, even when
        /// several pickers are on it.
        /// </summary>
        internal const string ScriptKey = "8092E2A6-E0D1-4e2c-B00A-594F2E523510";
        protected Literal ltrSelectColorCaption;
        protected Repeater ColorList;
        protected HtmlGenericControl divColor;
        protected Literal ltrColor;
        protected TextBox tbRed;
        protected TextBox tbGreen;
        protected TextBox tbBlue;
        protected RangeValidator rvRed;
        protected RangeValidator rvGreen;
        protected RangeValidator rvBlue;
        protected Panel panelColorPicker;
        private string _caption;
        private string _caption1;
        #endregion

        #region Properties
        /// <summary>
        /// Written to ltrSelectColorCaption only at pre-render, so setting it any time before then
        /// takes effect; Caption1 goes to ltrColor the same way.
        /// </summary>
        internal string Caption
        {
            get { return _caption; }
            set { _caption = value; }
        }

        internal string Caption1
        {
            get { return _caption1; }
            set { _caption1 = value; }
        }
        /// <summary>
        /// Splits a packed ARGB int into the three boxes and drops alpha, so 0xFF102030 gives 16,
        /// 32 and 48.
        /// </summary>
        internal void SetColor(int color1)
        {
            tbRed.Text = Color.FromArgb(color1).R.ToString();
            tbGreen.Text = Color.FromArgb(color1).G.ToString();
            tbBlue.Text = Color.FromArgb(color1).B.ToString();
        }
        /// <summary>
        /// Defaults to true until set. It is kept in view state so it survives postbacks, and
        /// OnLoad applies it to the three text boxes.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                if (ViewState["_IsEnabled"] == null)
                    return true;

                return (bool)ViewState["_IsEnabled"];
            }

            set { ViewState["_IsEnabled"] = value; }
        }
        /// <summary>
        /// Formats the raw box text, e.g. "rgb(16, 32, 48)".
        /// </summary>
        internal string getText()
        {
            return string.Format("rgb({0}, {1}, {2})", tbRed.Text, tbGreen.Text, tbBlue.Text);
        }
        /// <summary>
        /// An empty display value restores the panel's default display and "none" hides it. The
        /// existing style entry is overwritten when present, and added otherwise.
        /// </summary>
        public void SetDisplay(bool bShow)
        {
            string strDisplay = bShow ? "" : "none";

            if (panelColorPicker.Style[HtmlTextWriterStyle.Display] != null)
                panelColorPicker.Style[HtmlTextWriterStyle.Display] = strDisplay;
            else
                panelColorPicker.Style.Add(HtmlTextWriterStyle.Display, strDisplay);
        }
        #endregion

        protected override void OnInit(EventArgs e)
        {
            OnColorItemsInit();
            base.OnInit(e);
        }
		
        /// <summary>
        /// Rebinding the repeater each time child controls are created rebuilds the swatches and
        /// raises ItemDataBound, which attaches the Command handler to every new button.
        /// </summary>
        protected override void CreateChildControls()
        {
            OnColorListCreateChildControls();
            base.CreateChildControls();
        }

        protected override void OnLoad(EventArgs e)
        {
            // IsEnabled is read after base.OnLoad, once view state has been restored.
            base.OnLoad(e);
            tbBlue.Enabled = IsEnabled;
            tbGreen.Enabled = IsEnabled;
            tbRed.Enabled = IsEnabled;
        }
        protected override void OnPreRender(EventArgs e)
        {
            OnLoadTexts();

            foreach (RepeaterItem item in ColorList.Items)
            {
                LinkButton ColorButton = item.FindControl("ColorButton") as LinkButton;
                if (ColorButton != null)
                {
                    int color = Helpers.GetColorArgbFromArgs(ColorButton.CommandArgument);
                    // If a box holds non-numeric text or a value outside 0-255, parsing or
                    // FromArgb throws. The catch then leaves curColor at Color.Empty's ARGB value,
                    // 0.
                    Color buttonColor = Color.Empty;
                    int curColor = buttonColor.ToArgb();
                    try
                    {
                        // FromArgb with three components gives alpha 255, so only a swatch whose
                        // parsed value is opaque can match.
                        Color curButtonColor = Color.FromArgb(int.Parse(tbRed.Text), int.Parse(tbGreen.Text), int.Parse(tbBlue.Text));
                        curColor = curButtonColor.ToArgb();
                    }
                    catch { }
                    // The matching swatch keeps a black border and loses its hover handlers, so
                    // mouseout cannot reset it to white.
                    if (color == curColor)
                    {
                        ColorButton.Style.Add(HtmlTextWriterStyle.BorderColor, "#000");
                        ColorButton.Attributes.Remove("onmouseout");
                        ColorButton.Attributes.Remove("onmouseover");
                    }
                }
            }
            string colorScript = Helpers.GetColorPickerScript();
            string startUpScript = String.Format("onColorChange('{0}', '{1}', '{2}', '{3}');", divColor.ClientID, tbRed.ClientID, tbGreen.ClientID, tbBlue.ClientID);

            //This is a hack to ensure the script works even in async postback
            if (!ScriptManager.GetCurrent(Page).IsInAsyncPostBack)
                if (!this.Page.ClientScript.IsStartupScriptRegistered(ScriptKey))
                    this.Page.ClientScript.RegisterStartupScript(Page.GetType(), ScriptKey, colorScript, true);

            // A fresh GUID key each render registers the preview sync on every postback, async
            // ones included, so the preview div matches the boxes after each round trip.
            ScriptManager.RegisterStartupScript(divColor, typeof(HtmlGenericControl), Guid.NewGuid().ToString("N"), startUpScript, true);
            // The same call on keyup lets the preview follow typing without a postback.
            tbRed.Attributes.Add("onkeyup", startUpScript);
            tbGreen.Attributes.Add("onkeyup", startUpScript);
            tbBlue.Attributes.Add("onkeyup", startUpScript);

            base.OnPreRender(e);
        }
		
        #region Private Methods
		
        /// <summary>
        /// Subscribes ItemDataBound for later bindings and attaches Command to any buttons the
        /// repeater already holds at this point.
        /// </summary>
        private void OnColorItemsInit()
        {
            ColorList.ItemDataBound += ColorList_ItemDataBound;
            foreach (RepeaterItem item in ColorList.Items)
            {
                LinkButton labelItem = item.FindControl("ColorButton") as LinkButton;

                if (labelItem != null)
                {
                    labelItem.Command += ColorButton_Command;
                }
            }
        }
		
        private void OnLoadTexts()
        {
            ltrSelectColorCaption.Text = Caption;
            ltrColor.Text = Caption1;
        }
		
        private void OnColorListCreateChildControls()
        {
            ColorList.DataSource = Helpers.colorValues();
            ColorList.DataBind();
        }
		
        /// <summary>
        /// Assumes every item template contains a ColorButton; a template without one fails here.
        /// </summary>
        private void ColorList_ItemDataBound(object sender, RepeaterItemEventArgs e)
        {
            LinkButton labelItem = e.Item.FindControl("ColorButton") as LinkButton;

            labelItem.Command += ColorButton_Command;

            AddCssStyle(labelItem, e.Item.DataItem.ToString());
        }
		
        /// <summary>
        /// The style string serves both as the CSS background and as the CommandArgument that
        /// Helpers.GetColorArgbFromArgs parses later, so every value from Helpers.colorValues must
        /// work as both.
        /// </summary>
        private void AddCssStyle(LinkButton labelItem, string style)
        {
            labelItem.Style.Add(HtmlTextWriterStyle.BackgroundColor, style);
            
            // in order to whiten border of button by default
            labelItem.Style.Add(HtmlTextWriterStyle.BorderColor, "rgb(255, 255, 255)");
            // handling element for toggle borders
            labelItem.Attributes.Add("onmouseout", "this.style.borderColor='#fff'");
            labelItem.Attributes.Add("onmouseover", "this.style.borderColor='#000'");

            labelItem.CommandArgument = style;
        }
		
        /// <summary>
        /// Rebinding after the boxes change rebuilds the swatches with default styles, so the
        /// pre-render highlight reflects only the new colour.
        /// </summary>
        private void ColorButton_Command(object sender, CommandEventArgs e)
        {
            int color = Helpers.GetColorArgbFromArgs(e.CommandArgument.ToString());
            tbRed.Text = Color.FromArgb(color).R.ToString();
            tbGreen.Text = Color.FromArgb(color).G.ToString();
            tbBlue.Text = Color.FromArgb(color).B.ToString();
            OnColorListCreateChildControls();
        }

        #endregion
    }

}
