/*
 * Web user control for choosing an RGB color, either from a repeater of predefined swatches or by
 * typing red, green and blue values into three text boxes. Binding gives the swatches client-side
 * click and hover scripts. On pre-render, the swatch equal to the typed color is marked, the
 * shared client scripts are registered, and each box gets a keyup call that refreshes the preview
 * div. SelectColor and GetSelectedColor move a color between an integer and the three boxes on the
 * server.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Prirador.SharePoint.TaskManager.Controls.ToolParts
{
    /// <summary>
    /// Контролл выбора цводов
    /// </summary>
    public class ColorPicker : System.Web.UI.UserControl
    {
        // Константы
        internal const string StartupScriptKey = "8092E2A6-E0D1-4e2c-B00A-594F2E523510";
        /// <summary>
        /// Keys under which the color-update and swatch-click scripts are registered as startup
        /// scripts.
        /// </summary>
        internal const string ScriptKey = "4CFC7E11-845A-4E22-88E9-65FB0E4EA73B";

        // Элементы разметки
        protected Repeater ColorList;
        protected HtmlGenericControl divColor;
        protected TextBox tbRed;
        protected TextBox tbGreen;
        protected TextBox tbBlue;
        protected RangeValidator rvRed;
        protected RangeValidator rvGreen;
        protected RangeValidator rvBlue;
        protected Panel panelColorPicker;

        public void SelectColor(int clr)
        {
            // Only the R, G and B bytes are used: for clr 0x00FF8000 the boxes get 255, 128 and 0,
            // and any alpha byte is ignored.
            System.Drawing.Color color = Color.FromArgb(clr);
            tbRed.Text = color.R.ToString();
            tbGreen.Text = color.G.ToString();
            tbBlue.Text = color.B.ToString();
        }

        public int GetSelectedColor()
        {
            // A box that is empty, non-numeric or outside 0–255 counts as 0, because byte.TryParse
            // fails.
            byte red;
            if (!byte.TryParse(this.tbRed.Text, out red))
            {
                red = 0x00;
            }

            byte green;
            if (!byte.TryParse(this.tbGreen.Text, out green))
            {
                green = 0x00;
            }

            byte blue;
            if (!byte.TryParse(this.tbBlue.Text, out blue))
            {
                blue = 0x00;
            }

            // Packs the bytes with no alpha, so boxes 255, 128, 0 give 0xFF8000 (16744448), which
            // SelectColor turns back into the same three values.
            return (red << 16) + (green << 8) + blue;
        }

        protected override void OnInit(System.EventArgs e)
        {
            // Wires ItemDataBound before base initialization, so the handler is in place when
            // CreateChildControls binds the swatch list.
            InitializeComponent();
            base.OnInit(e);
        }

        protected override void CreateChildControls()
        {
            CreateComponents();
            base.CreateChildControls();
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
        }

        protected override void OnPreRender(System.EventArgs e)
        {
            EnableShemaColor();
            string script = GeneralConstant.GetBtnChangeColorScript();
            string onclientclick = string.Format("BtnChangeColor({0}, '{1}', '{2}', '{3}','{4}');",
                "this.style.backgroundColor", this.divColor.ClientID, this.tbRed.ClientID, this.tbGreen.ClientID, this.tbBlue.ClientID);

            foreach (RepeaterItem item in this.ColorList.Items)
            {
                if (item.FindControl("ColorButton") is LinkButton button)
                {
                    int color = GeneralConstant.FromRgbString(button.CommandArgument);
                    // Color.Empty.ToArgb() is 0. That value stays the current color when a box is
                    // empty, non-numeric or above 255, because int.Parse or Color.FromArgb throws
                    // and the catch ignores the error.
                    int currentcolor = Color.Empty.ToArgb();
                    try
                    {
                        Color col = Color.FromArgb(int.Parse(this.tbRed.Text), int.Parse(this.tbGreen.Text), int.Parse(this.tbBlue.Text));
                        // ToArgb includes the alpha byte, which is 255 for a color made from three
                        // components.
                        currentcolor = col.ToArgb();
                    }
                    catch { }

                    // The matching swatch keeps its black border because its hover handlers are
                    // removed.
                    if (color == currentcolor)
                    {
                        button.Style.Add(HtmlTextWriterStyle.BorderColor, "#000");
                        button.Attributes.Remove("onmouseout");
                        button.Attributes.Remove("onmouseover");
                        button.OnClientClick = onclientclick + " return false;";
                    }
                }
            }


            string Fungtion = GeneralConstant.GetColorUpdateScript();
            string scriptrcall = "onColorChange('{0}', '{1}', '{2}', '{3}');";
            string FungtionUsers = string.Format(scriptrcall, this.divColor.ClientID, this.tbRed.ClientID, this.tbGreen.ClientID, this.tbBlue.ClientID);

            if (!this.Page.ClientScript.IsStartupScriptRegistered(ColorPicker.StartupScriptKey))
            {
                ScriptManager.RegisterStartupScript(this, this.GetType(), ColorPicker.StartupScriptKey, Fungtion, true);
            }

            if (!this.Page.ClientScript.IsStartupScriptRegistered(ColorPicker.ScriptKey))
            {
                ScriptManager.RegisterStartupScript(this, this.GetType(), ColorPicker.ScriptKey, script, true);
            }

            // A fresh GUID key registers this instance's preview refresh at every render, so
            // several pickers on one page each get their own call instead of sharing one key.
            ScriptManager.RegisterStartupScript(this.divColor, typeof(HtmlGenericControl), Guid.NewGuid().ToString("N"), FungtionUsers, true);
            this.tbRed.Attributes.Add("onkeyup", FungtionUsers);
            this.tbGreen.Attributes.Add("onkeyup", FungtionUsers);
            this.tbBlue.Attributes.Add("onkeyup", FungtionUsers);

            base.OnPreRender(e);
        }

        private void InitializeComponent()
        {
            ColorList.ItemDataBound += new RepeaterItemEventHandler(ColorList_ItemDataBound);

            foreach (RepeaterItem item in this.ColorList.Items)
            {
                if (item.FindControl("ColorButton") is LinkButton test)
                {
                }
            }
        }

        private void EnableShemaColor()
        {
        }

        private void CreateComponents()
        {
            // Binding raises ItemDataBound once per predefined color, and that handler styles each
            // swatch.
            ColorList.DataSource = GeneralConstant.GetPredefinedColors();
            ColorList.DataBind();
        }

        private void ColorList_ItemDataBound(object sender, RepeaterItemEventArgs e)
        {
            LinkButton button = e.Item.FindControl("ColorButton") as LinkButton;
            string onclientclick = string.Format("BtnChangeColor({0}, '{1}', '{2}', '{3}','{4}');",
                "this.style.backgroundColor", this.divColor.ClientID, this.tbRed.ClientID, this.tbGreen.ClientID, this.tbBlue.ClientID);
            // Appending 'return false;' stops the link from posting back, so the color change
            // happens only on the client.
            button.OnClientClick = onclientclick + " return false;";

            AddButtonStyle(button, e.Item.DataItem.ToString());
        }

        private void AddButtonStyle(LinkButton button, string color)
        {
            button.Style.Add(HtmlTextWriterStyle.BackgroundColor, color);
            button.Style.Add(HtmlTextWriterStyle.BorderColor, "rgb(255, 255, 255)");
            button.Attributes.Add("onmouseout", "this.style.borderColor='#fff'");
            button.Attributes.Add("onmouseover", "this.style.borderColor='#000'");
            // CommandArgument keeps the color string so OnPreRender can compare the swatch with
            // the typed color.
            button.CommandArgument = color;
        }

        private void GetButtonColor(object sender, CommandEventArgs e)
        {
            int color = GeneralConstant.FromRgbString(e.CommandArgument.ToString());
            this.tbRed.Text = Color.FromArgb(color).R.ToString();
            this.tbGreen.Text = Color.FromArgb(color).G.ToString();
            this.tbBlue.Text = Color.FromArgb(color).B.ToString();
            CreateComponents();
        }
    }
}
