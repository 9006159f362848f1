/*
 * A user control for picking a color, either from a repeater of preset swatches or by typing red,
 * green and blue values into three text boxes. Swatches are bound in CreateChildControls. Each
 * gets its background color, hover border handlers and a client-side click that copies the swatch
 * color into the preview div and the text boxes without posting back. On pre-render, the swatch
 * matching the current text box values gets a black border, the shared color scripts are
 * registered once per page, and each keyup in a text box updates the preview again. SetColor and
 * GetRgbString convert between an ARGB integer and the text box values.
 */
using System;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.SharePoint.ImageSlider.Utils.Helpers;

namespace Prirador.SharePoint.ImageSlider
{
    public class ColorPicker : UserControl
    {
        protected Repeater ColorList;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divColor;
        protected global::System.Web.UI.WebControls.TextBox tbRed;
        protected global::System.Web.UI.WebControls.TextBox tbGreen;
        protected global::System.Web.UI.WebControls.TextBox tbBlue;
        protected global::System.Web.UI.WebControls.RangeValidator rvRed;
        protected global::System.Web.UI.WebControls.RangeValidator rvGreen;
        protected global::System.Web.UI.WebControls.RangeValidator rvBlue;
        protected global::System.Web.UI.WebControls.Panel panelColorPicker;
        /// <summary>
        /// Only the red, green and blue channels are written and alpha is dropped; for example,
        /// 0xFF336699 sets 51, 102 and 153.
        /// </summary>
        internal void SetColor(int color)
        {
            tbRed.Text = System.Drawing.Color.FromArgb(color).R.ToString();
            tbGreen.Text = System.Drawing.Color.FromArgb(color).G.ToString();
            tbBlue.Text = System.Drawing.Color.FromArgb(color).B.ToString();
        }

        /// <summary>
        /// The text box contents go in unparsed, so 51, 102 and 153 give "rgb(51,102,153)"; the
        /// range validators are not consulted here.
        /// </summary>
        internal string GetRgbString()
        {
            return string.Format("rgb({0},{1},{2})", tbRed.Text, tbGreen.Text, tbBlue.Text);
        }

        #region Event Handler
        /// <summary>
        /// Fixed startup-script keys, so that several pickers on one page emit the shared color
        /// scripts only once.
        /// </summary>
        internal const string ColorPickerScriptId = "8092E2A6-E0D1-4e2c-B00A-594F2E523510";
        internal const string SharedScriptId = "4CFC7E11-845A-4E22-88E9-65FB0E4EA73B";
        #endregion

        #region Initialize Control
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // A ScriptManager must already be on the page for this call. The stylesheet link is
            // added only outside asynchronous postbacks, when the page header is rendered again.
            if (!ScriptManager.GetCurrent(Page).IsInAsyncPostBack)
            {
                global::System.Web.UI.HtmlControls.HtmlLink cssFile = new global::System.Web.UI.HtmlControls.HtmlLink();
                string href = "/_layouts/15/Prirador.SharePoint.ImageSlider/Styles/ColorPicker.css";
                cssFile.Href = this.ResolveUrl(href);
                cssFile.Attributes.Add("rel", "stylesheet");
                cssFile.Attributes.Add("type", "text/css");
                this.Page.Header.Controls.Add(cssFile);
            }

            // The ItemDataBound handler is attached in OnInit, before any binding, so every swatch
            // the repeater creates gets styled.
            AttachEventHandlers();
        }

        protected override void CreateChildControls()
        {
            // The data is rebound each time child controls are created, so the swatches are
            // rebuilt from the helper's data on every request.
            BindColors();
            base.CreateChildControls();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        protected override void OnPreRender(EventArgs e)
        {
            PrepareControls();

            var script = ColorHelpers.ButtonChangeColorScript();
            var onclickSender = string.Format("BtnChangeColor({0}, '{1}', '{2}', '{3}','{4}'); return false;",
                "this.style.backgroundColor", divColor.ClientID, tbRed.ClientID, tbGreen.ClientID, tbBlue.ClientID);


            foreach (var item in ColorList.Items)
            {
                LinkButton cBtn = (item as RepeaterItem).FindControl("ColorButton") as LinkButton;
                if (cBtn != null)
                {
                    // Both colors are compared as ARGB integers. If any text box is empty, not
                    // numeric or outside 0 to 255, the parse or FromArgb throws, cColor keeps
                    // Color.Empty's value and normally no swatch matches.
                    int cBtnColor = ColorHelpers.ParseArgbFromRgbString(cBtn.CommandArgument);
                    int cColor = System.Drawing.Color.Empty.ToArgb();
                    try
                    {
                        cColor = System.Drawing.Color.FromArgb(int.Parse(tbRed.Text), int.Parse(tbGreen.Text), int.Parse(tbBlue.Text)).ToArgb();
                    }
                    catch { }
                    if (cBtnColor == cColor)
                    {
                        // The selected swatch keeps a black border, and removing its hover
                        // handlers stops mouseout from turning it white again.
                        cBtn.Style.Add(HtmlTextWriterStyle.BorderColor, "#000");
                        cBtn.Attributes.Remove("onmouseout");
                        cBtn.Attributes.Remove("onmouseover");
                        cBtn.OnClientClick = onclickSender;
                    }
                }
            }

            var scriptPanel = ColorHelpers.ColorChangeScript();
            var scriptTextBox = string.Format("onColorChange('{0}', '{1}', '{2}', '{3}');",
                divColor.ClientID, tbRed.ClientID, tbGreen.ClientID, tbBlue.ClientID);


            // The key guards make the shared functions go out once even when several pickers
            // render on the same page.
            if (!Page.ClientScript.IsStartupScriptRegistered(ColorPickerScriptId))
                ScriptManager.RegisterStartupScript(this, this.GetType(), ColorPickerScriptId, scriptPanel, true);
            if (!Page.ClientScript.IsStartupScriptRegistered(SharedScriptId))
                ScriptManager.RegisterStartupScript(this, this.GetType(), SharedScriptId, script, true);

            // A new GUID key means this runs for every picker instance, so each preview div is
            // painted from its own text boxes when the page loads.
            ScriptManager.RegisterStartupScript(divColor, typeof(global::System.Web.UI.HtmlControls.HtmlGenericControl),
                 Guid.NewGuid().ToString("N"), scriptTextBox, true);

            // Each keyup reruns onColorChange with this picker's own control IDs, so the preview
            // follows typing in any channel.
            tbRed.Attributes.Add("onkeyup", scriptTextBox);
            tbGreen.Attributes.Add("onkeyup", scriptTextBox);
            tbBlue.Attributes.Add("onkeyup", scriptTextBox);

            base.OnPreRender(e);
        }
        #endregion

        #region Event
        private void AttachEventHandlers()
        {
            ColorList.ItemDataBound += new RepeaterItemEventHandler(ColorList_ItemDataBound);
            foreach (var item in ColorList.Items)
            {
                LinkButton cBtn = (item as RepeaterItem).FindControl("ColorButton") as LinkButton;
            }
        }
        #endregion

        #region Method
        private void PrepareControls()
        {
        }

        private void BindColors()
        {
            ColorList.DataSource = ColorHelpers.LoadColorsDataSource();
            ColorList.DataBind();
        }


        /// <summary>
        /// Runs for each bound item. The data item's string becomes the CSS background and is kept
        /// in CommandArgument, which OnPreRender and ColorButton_Command later parse back to ARGB.
        /// </summary>
        private void ColorList_ItemDataBound(object sender, RepeaterItemEventArgs e)
        {
            LinkButton cBtn = e.Item.FindControl("ColorButton") as LinkButton;
            var script = string.Format("BtnChangeColor({0}, '{1}', '{2}', '{3}','{4}');",
                "this.style.backgroundColor", divColor.ClientID, tbRed.ClientID,
                tbGreen.ClientID, tbBlue.ClientID);

            // The trailing "return false;" stops the link from posting back, so picking a swatch
            // is handled on the client only.
            cBtn.OnClientClick = script+ " return false;";

            ApplyButtonColor(cBtn, e.Item.DataItem.ToString());
        }


        /// <summary>
        /// Each swatch starts with a white border that turns black on hover and white again on
        /// mouseout.
        /// </summary>
        private void ApplyButtonColor(LinkButton cBtn, string cColor)
        {
            cBtn.Style.Add(HtmlTextWriterStyle.BackgroundColor, cColor);
            cBtn.Style.Add(HtmlTextWriterStyle.BorderColor, "rgb(255, 255, 255)");
            cBtn.Attributes.Add("onmouseout", "this.style.borderColor='#fff'");
            cBtn.Attributes.Add("onmouseover", "this.style.borderColor='#000'");
            cBtn.CommandArgument = cColor;
        }

        private void ColorButton_Command(object sender, CommandEventArgs e)
        {
            // Fills the text boxes from the clicked swatch's CommandArgument, then rebinds so the
            // repeater items are recreated with their default styling.
            int l_color = ColorHelpers.ParseArgbFromRgbString(e.CommandArgument.ToString());
            tbRed.Text = System.Drawing.Color.FromArgb(l_color).R.ToString();
            tbGreen.Text = System.Drawing.Color.FromArgb(l_color).G.ToString();
            tbBlue.Text = System.Drawing.Color.FromArgb(l_color).B.ToString();
            BindColors();
        }

        #endregion
    }
}
