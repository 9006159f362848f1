/*
 * Server side of a color picker. A repeater renders one link button per palette color, three text
 * boxes hold red, green and blue, and a div previews the result. Registered browser scripts handle
 * palette clicks and key presses without a postback. SelectColor and GetSelectedColor convert
 * between the boxes and a packed 0xRRGGBB integer. The bind handler must be attached in OnInit,
 * before CreateChildControls binds the list.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Drawing;
using System.Web.UI.HtmlControls;

namespace Prirador.SharePoint.ResourceUtilization.Controls.ToolParts
{
    public class ColorPicker : UserControl
    {
        internal const string ColorChangeScriptKey = "8092E2A6-E0D1-4e2c-B00A-594F2E523510";
        internal const string ColorScriptKey = "4CFC7E11-845A-4E22-88E9-65FB0E4EA73B";

		/// <summary>
		/// The colorList control.
		/// </summary>
		protected System.Web.UI.WebControls.Repeater ColorList;
		/// <summary>
		/// The divColor control.
		/// </summary>
		protected System.Web.UI.HtmlControls.HtmlGenericControl divColor;
		/// <summary>
		/// The tbRed control.
		/// </summary>
		protected System.Web.UI.WebControls.TextBox tbRed;
		/// <summary>
		/// The tbGreen control.
		/// </summary>
		protected System.Web.UI.WebControls.TextBox tbGreen;
		/// <summary>
		/// The tbBlue control.
		/// </summary>
		protected System.Web.UI.WebControls.TextBox tbBlue;
		/// <summary>
		/// The rvRed control.
		/// </summary>
		protected System.Web.UI.WebControls.RangeValidator rvRed;
		/// <summary>
		/// The rvGreen control.
		/// </summary>
		protected System.Web.UI.WebControls.RangeValidator rvGreen;
		/// <summary>
		/// The rvBlue control.
		/// </summary>
		protected System.Web.UI.WebControls.RangeValidator rvBlue;
		/// <summary>
		/// The panelColorPicker control.
		/// </summary>
		protected System.Web.UI.WebControls.Panel panelColorPicker;

        /// <summary>
        /// Reads bits 16-23, 8-15 and 0-7 as red, green and blue and ignores alpha; for example,
        /// 0xFF8000 fills the boxes with 255, 128 and 0.
        /// </summary>
        public void SelectColor(int clr)
        {
            System.Drawing.Color color = System.Drawing.Color.FromArgb(clr);
            tbRed.Text = color.R.ToString();
            tbGreen.Text = color.G.ToString();
            tbBlue.Text = color.B.ToString();
        }

        public int GetSelectedColor()
        {
            byte cb;
            // A box that is empty, non-numeric or outside 0-255 counts as 0; cb takes the red box
            // and cr the blue box.
            if (!Byte.TryParse(tbRed.Text, out cb)) cb = 0;
            byte cg;
            if (!Byte.TryParse(tbGreen.Text, out cg)) cg = 0;
            byte cr;
            if (!Byte.TryParse(tbBlue.Text, out cr)) cr = 0;
            // The inverse of SelectColor with alpha left at zero: red 255, green 128 and blue 0
            // give 16711680 + 32768 + 0 = 16744448 (0xFF8000).
            return (cb << 16) + (cg << 8) + cr;
        }

        protected override void OnInit(EventArgs e)
        {
            // The handler must be attached before CreateChildControls calls BindColorList, or the
            // bound items would get no click script or styling.
            AttachColorListHandlers();
            base.OnInit(e);
        }

        protected override void CreateChildControls()
        {
            BindColorList();
            base.CreateChildControls();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        protected override void OnPreRender(EventArgs e)
        {
            PrepareRender();
            string startupScript = ClientScripts.GetBtnChangeColorScript();
            string changeBtnScript = "BtnChangeColor({0}, '{1}', '{2}', '{3}','{4}');";
            string changeBtnScriptFormated = string.Format(changeBtnScript, "this.style.backgroundColor", divColor.ClientID, tbRed.ClientID, tbGreen.ClientID, tbBlue.ClientID);
            // Highlights the palette button that matches the current box values. It keeps a black
            // border, and removing its hover handlers stops mouseout from resetting that border to
            // white.
            foreach (RepeaterItem item in ColorList.Items)
            {
                LinkButton linkbtn = (item.FindControl("ColorButton") as LinkButton);
                if (linkbtn != null)
                {
                    int j = ClientScripts.ParseColorArgb(linkbtn.CommandArgument);
                    System.Drawing.Color color = System.Drawing.Color.Empty;
                    // The value 0 from Color.Empty is kept if parsing or FromArgb throws below.
                    // FromArgb(r, g, b) always produces alpha 255.
                    int localColor = color.ToArgb();
                    try
                    {
                        System.Drawing.Color currentColor = System.Drawing.Color.FromArgb(int.Parse(tbRed.Text), int.Parse(tbGreen.Text), int.Parse(tbBlue.Text));
                        localColor = currentColor.ToArgb();
                    }
                    catch{}
                    if (j == localColor)
                    {
                        linkbtn.Style.Add(HtmlTextWriterStyle.BorderColor, "#000");
                        linkbtn.Attributes.Remove("onmouseout");
                        linkbtn.Attributes.Remove("onmouseover");
                        // Ends in return false so the click is handled in the browser and causes
                        // no postback.
                        linkbtn.OnClientClick = changeBtnScriptFormated + " return false;";
                    }
                }
            }

            string startUpScript = ClientScripts.GetColorChangeScript();
            string colorChangeClientScript = "onColorChange('{0}', '{1}', '{2}', '{3}');";

            string colorChangeFormattedClientScript = string.Format(
                            colorChangeClientScript, divColor.ClientID, tbRed.ClientID, tbGreen.ClientID, tbBlue.ClientID);

            // The two shared script blocks use fixed keys, so several pickers on one page register
            // them only once. The per-instance call below uses a new GUID key, so each picker's
            // preview is initialized.
            if (!this.Page.ClientScript.IsStartupScriptRegistered(ColorChangeScriptKey))
            {
                ScriptManager.RegisterStartupScript(this, GetType(), ColorChangeScriptKey, startUpScript, true);
            }
            if (!this.Page.ClientScript.IsStartupScriptRegistered(ColorScriptKey))
            {
                ScriptManager.RegisterStartupScript(this, GetType(), ColorScriptKey, startupScript, true);
            }

            ScriptManager.RegisterStartupScript(divColor, typeof(HtmlGenericControl), Guid.NewGuid().ToString("N"), colorChangeFormattedClientScript, true);


            // Typing in any box reruns onColorChange with this picker's client IDs, so the preview
            // tracks the edited values.
            tbRed.Attributes.Add("onkeyup", colorChangeFormattedClientScript);
            tbGreen.Attributes.Add("onkeyup", colorChangeFormattedClientScript);
            tbBlue.Attributes.Add("onkeyup", colorChangeFormattedClientScript);

            base.OnPreRender(e);
        }

        private void AttachColorListHandlers()
        {
            ColorList.ItemDataBound += new RepeaterItemEventHandler(ColorList_ItemDataBound);
            foreach (RepeaterItem item in ColorList.Items)
            {
                LinkButton linkbtn = (item.FindControl("ColorButton") as LinkButton);
            }
        }

        private void PrepareRender()
        {
        }

        private void BindColorList()
        {
            ColorList.DataSource = ClientScripts.GetColorList();
            ColorList.DataBind();
        }

        private void ColorList_ItemDataBound(object sender, RepeaterItemEventArgs e)
        {
            LinkButton linkbtn = (e.Item.FindControl("ColorButton") as LinkButton);
            string changeBtnScript = "BtnChangeColor({0}, '{1}', '{2}', '{3}','{4}');";
            string changeBtnScriptFormated = string.Format(changeBtnScript, "this.style.backgroundColor", divColor.ClientID,
                                                tbRed.ClientID, tbGreen.ClientID, tbBlue.ClientID);

            // The button's own background color is passed as the chosen color; return false keeps
            // the click from posting back.
            linkbtn.OnClientClick = changeBtnScriptFormated + " return false;";

            // The data item's text serves both as the CSS background and as the CommandArgument
            // that is later parsed back into a color.
            SetColor(linkbtn, e.Item.DataItem.ToString());
        }

        private void SetColor(LinkButton linkbtn, string color)
        {
            linkbtn.Style.Add(HtmlTextWriterStyle.BackgroundColor, color);
            linkbtn.Style.Add(HtmlTextWriterStyle.BorderColor, "rgb(255, 255, 255)");
            linkbtn.Attributes.Add("onmouseout", "this.style.borderColor='#fff'");
            linkbtn.Attributes.Add("onmouseover", "this.style.borderColor='#000'");
            linkbtn.CommandArgument = color;

        }

        private void ColorButton_Command(object sender, CommandEventArgs e)
        {
            // Copies the chosen palette entry into the boxes and rebinds the list, so every button
            // gets its styling and click script again.
            int c = ClientScripts.ParseColorArgb(e.CommandArgument.ToString());
            tbRed.Text = System.Drawing.Color.FromArgb(c).R.ToString();
            tbGreen.Text = System.Drawing.Color.FromArgb(c).G.ToString();
            tbBlue.Text = System.Drawing.Color.FromArgb(c).B.ToString();
            BindColorList();
        }
    }
}
