/*
 * Lets the user pick a color by clicking a swatch or by typing red, green and blue values, which
 * live only in three text boxes. CreateChildControls binds the swatches from
 * Utilities.GetColorsList, and each button carries its color string as its command argument.
 * Clicking a swatch fills the boxes. Before rendering, the swatch matching the boxes gets a fixed
 * black border, and client script is registered so onColorChange reruns as the boxes are edited.
 * Owners set the caption and label, load a value with SetColor and read it back with
 * GetColorCssValue.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using System.Web.UI;
using Prirador.SharePoint.Calendar;

namespace Prirador.SharePoint.Calendar.Templates
{
    public class ColorPicker : System.Web.UI.UserControl
    {
        protected System.Web.UI.WebControls.Literal ltrSelectColorCaption;
        protected System.Web.UI.WebControls.Repeater ColorList;
        protected HtmlGenericControl divColor;
        protected System.Web.UI.WebControls.Literal ltrColor;
        protected System.Web.UI.WebControls.TextBox tbRed;
        protected System.Web.UI.WebControls.TextBox tbGreen;
        protected System.Web.UI.WebControls.TextBox tbBlue;
        protected System.Web.UI.WebControls.RangeValidator rvRed;
        protected System.Web.UI.WebControls.RangeValidator rvGreen;
        protected System.Web.UI.WebControls.RangeValidator rvBlue;
        protected System.Web.UI.WebControls.Panel panelColorPicker;

        /// <summary>
        /// Key for the shared color script. Registration is checked against it, so the script is
        /// added once per page even when several pickers are present.
        /// </summary>
        internal const string ScriptKey = "8092E2A6-E0D1-4e2c-B00A-594F2E523510";

        private string _colorCaption;
        private string _color;
        /// <summary>
        /// Held until OnPreRender copies it into ltrSelectColorCaption, so it can be set at any
        /// time before rendering.
        /// </summary>
        internal string Caption
        {
            set { _colorCaption = value; }
            get { return _colorCaption; }
        }
        internal string ColorLabel
        {
            set { _color = value; }
            get { return _color; }
        }

        /// <summary>
        /// Splits a packed ARGB integer into the three boxes and drops alpha. For example,
        /// 0xFF336699 gives R=51, G=102, B=153.
        /// </summary>
        internal void SetColor(int rgb)
        {
            tbRed.Text = Color.FromArgb(rgb).R.ToString();
            tbGreen.Text = Color.FromArgb(rgb).G.ToString();
            tbBlue.Text = Color.FromArgb(rgb).B.ToString();
        }
        /// <summary>
        /// Reads the boxes as typed, without parsing, so any input goes into the string unchanged.
        /// With 51, 102 and 153 it returns "rgb(51, 102, 153)".
        /// </summary>
        internal string GetColorCssValue()
        {
            return string.Format("rgb({0}, {1}, {2})", tbRed.Text, tbGreen.Text, tbBlue.Text);
        }

        public void SetDisplay(bool bShow)
        {
            // An empty display value removes the hiding so the panel shows normally, and "none"
            // hides it. An existing style entry is overwritten, otherwise a new one is added.
            string strDisplay = bShow ? "" : "none";

            if (panelColorPicker.Style[HtmlTextWriterStyle.Display] != null)
            {
                panelColorPicker.Style[HtmlTextWriterStyle.Display] = strDisplay;
            }
            else
            {
                panelColorPicker.Style.Add(HtmlTextWriterStyle.Display, strDisplay);
            }
        }
        
        protected override void OnInit(EventArgs e)
        {
            // The ItemDataBound handler must be attached before BindColorList binds in
            // CreateChildControls. Otherwise the swatch buttons would get neither their click
            // handler nor their styling.
            AddToColorListHandlers();
            base.OnInit(e);
        }

        protected override void CreateChildControls()
        {
            // Rebinds on every request, so the swatches and their Command handlers are rebuilt
            // through ColorList_ItemDataBound each time.
            BindColorList();
            base.CreateChildControls();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);            
        }

        protected override void OnPreRender(EventArgs e)
        {
            SetLocalization();          
            
            foreach (RepeaterItem colorItem  in ColorList.Items)
            {
                LinkButton colorButton = colorItem.FindControl("ColorButton") as LinkButton;
                if (colorButton != null)
                {
                    // Compares the swatch's parsed color with the color in the boxes as ARGB
                    // integers. If a box is not an integer or lies outside 0 to 255, int.Parse or
                    // Color.FromArgb throws. The catch then leaves ActualRGB as
                    // Color.Empty.ToArgb(), which is 0.
                    int currentColor = Utilities.ParseRgbToArgb(colorButton.CommandArgument);
                    int ActualRGB = Color.Empty.ToArgb();

                    try
                    {
                        ActualRGB = (Color.FromArgb(int.Parse(tbRed.Text), int.Parse(tbGreen.Text), int.Parse(tbBlue.Text))).ToArgb();
                    }
                    catch
                    {}

                    if (currentColor == ActualRGB)
                    {
                        // Marks the selected swatch with a black border and removes the hover
                        // handlers, so moving the mouse out cannot reset the border to white.
                        colorButton.Style.Add(HtmlTextWriterStyle.BorderColor, "#000");
                        colorButton.Attributes.Remove("onmouseout");
                        colorButton.Attributes.Remove("onmouseover");
                    }
                }
            }

            string script = Utilities.ColorChangeScript();
            string onColorChangescript = string.Format("onColorChange('{0}', '{1}', '{2}', '{3}');", divColor.ClientID, tbRed.ClientID, tbGreen.ClientID, tbBlue.ClientID);
        
            // Adds the shared script once per full page load through the page's ClientScript and
            // skips it during asynchronous postbacks.
            if(!ScriptManager.GetCurrent(Page).IsInAsyncPostBack && !Page.ClientScript.IsStartupScriptRegistered(ScriptKey))
            {
                Page.ClientScript.RegisterStartupScript(Page.GetType(), ScriptKey, script, true);
            }            
            // A new GUID key each time makes this picker's call register on every render,
            // asynchronous postbacks included, so onColorChange runs for each picker after every
            // render.
            ScriptManager.RegisterStartupScript(divColor, typeof(HtmlGenericControl), Guid.NewGuid().ToString("N"), onColorChangescript, true);
           
            // The same call runs on each keystroke in any of the three boxes, using the client IDs
            // of this picker's own controls.
            tbRed.Attributes.Add("onkeyup", onColorChangescript);
            tbGreen.Attributes.Add("onkeyup", onColorChangescript);
            tbBlue.Attributes.Add("onkeyup", onColorChangescript);
            base.OnPreRender(e);
        }

        private void AddToColorListHandlers()
        {
            ColorList.ItemDataBound += new RepeaterItemEventHandler(ColorList_ItemDataBound);
            foreach (RepeaterItem colorItem in ColorList.Items)
            {
                LinkButton colorButton = colorItem.FindControl("ColorButton") as LinkButton;
                if (colorButton != null)
                {
                    colorButton.Command += new CommandEventHandler(ColorButton_Click);
                }
            }
        }

        private void SetLocalization()
        {
            ltrSelectColorCaption.Text = Caption;
            ltrColor.Text = ColorLabel;        
        }        

        private void BindColorList()
        {
            // Each data item becomes one swatch through ColorList_ItemDataBound. Binding replaces
            // the existing items.
            ColorList.DataSource = Utilities.GetColorsList();
            ColorList.DataBind();
        }
  
        #region ColorList's events handlers

        private void ColorList_ItemDataBound(object sender, RepeaterItemEventArgs e)
        {            
            LinkButton colorButton = e.Item.FindControl("ColorButton") as LinkButton;
            // The item's DataItem string serves as the CSS background and as the command argument
            // that ColorButton_Click later parses.
            colorButton.Command += new CommandEventHandler(ColorButton_Click);
            SetProperties(colorButton, e.Item.DataItem.ToString());
        }
        private void SetProperties(LinkButton colorButton, string color)
        {
            colorButton.Style.Add(HtmlTextWriterStyle.BackgroundColor, color);
            colorButton.Style.Add(HtmlTextWriterStyle.BorderColor, "rgb(255, 255, 255)");
            colorButton.Attributes.Add("onmouseout", "this.style.borderColor='#fff'");
            colorButton.Attributes.Add("onmouseover", "this.style.borderColor='#000'");
            colorButton.CommandArgument = color;
        }

        private void ColorButton_Click(object sender, CommandEventArgs e)
        {
            // Turns the clicked swatch's color string into ARGB and writes its components into the
            // boxes. It then rebinds, so the swatches are rebuilt before OnPreRender highlights
            // the new selection.
            int color = Utilities.ParseRgbToArgb(e.CommandArgument.ToString());
            tbRed.Text = Color.FromArgb(color).R.ToString();
            tbGreen.Text = Color.FromArgb(color).G.ToString(); ;
            tbBlue.Text = Color.FromArgb(color).B.ToString();
            BindColorList();
        }        
        
        #endregion        
    }
}
