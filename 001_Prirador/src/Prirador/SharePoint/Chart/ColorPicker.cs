/*
 * An ASP.NET user control for choosing a color, either from a repeater of swatch buttons or by
 * typing red, green and blue values into three text boxes. Swatches are bound in
 * CreateChildControls from ChartHelper.GetChartColors. A swatch click writes its channels into the
 * boxes and rebinds the list. In OnPreRender the swatch equal to the typed color gets a black
 * border, and client script is registered so the preview div follows the boxes as the user types.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Drawing;
using System.Web;

namespace Prirador.SharePoint.Chart
{
    public class ColorPicker : UserControl
    {
        /// <summary>
        /// Key for the shared mouse-event script, so several pickers on one page emit it only once.
        /// </summary>
        internal const string RegistrationKey = "4949B47C-E0F6-4107-B677-447F99937E37";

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

        private string _SelectColorCaption;
        internal string SelectColorCaption { get { return _SelectColorCaption; } set { _SelectColorCaption = value; } }

        private string _colorLabel;
        internal string ColorLabel { get { return _colorLabel; } set { _colorLabel = value; } }

        /// <summary>
        /// Color.FromArgb(int) unpacks the channels; for 16744448 (0xFF8000) the boxes get 255, 128
        /// and 0, and the alpha byte is ignored.
        /// </summary>
        internal void ApplyColor(int nColor)
        {
            tbRed.Text = Color.FromArgb(nColor).R.ToString();
            tbGreen.Text = Color.FromArgb(nColor).G.ToString();
            tbBlue.Text = Color.FromArgb(nColor).B.ToString();
        }
        internal string GetRgbString()
        {
            // Uses the box text as typed, without parsing, so empty boxes give rgb(, , ) and
            // out-of-range numbers pass through.
            return String.Format("rgb({0}, {1}, {2})", tbRed.Text, tbGreen.Text, tbBlue.Text);
        }

        public void SetDisplay(bool bShow)
        {
            // An empty value drops the hiding and leaves the panel's default display, while none
            // hides it.
            string display = bShow ? "" : "none";

            if (panelColorPicker.Style[HtmlTextWriterStyle.Display] != null)
                panelColorPicker.Style[HtmlTextWriterStyle.Display] = display;
            else
                panelColorPicker.Style.Add(HtmlTextWriterStyle.Display, display);
        }

        /// <summary>
        /// ASP.NET Page Events
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            // Handlers are attached before the base init, so clicks reach ColorButton_Command both
            // for items created by the later data bind and for any items already present.
            BindDynamicButtons();
            base.OnInit(e);
        }

        protected override void CreateChildControls()
        {
            SetColorNodes();
            base.CreateChildControls();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        protected override void OnPreRender(EventArgs e)
        {
            SetProperties();

            foreach (RepeaterItem ri in ColorList.Items)
            {
                LinkButton button = (ri.FindControl("ColorButton") as LinkButton);
                if (null != button)
                {
                    int nCommandValue = ChartHelper.RgbStringToArgb(button.CommandArgument);

                    // If a box is empty or parsing fails, the compared value stays
                    // Color.Empty.ToArgb(), which is 0. Parsing fails on non-numbers and on values
                    // outside 0 to 255, which Color.FromArgb rejects.
                    Color color = Color.Empty;
                    int nExistColor = color.ToArgb();
                    try
                    {
                        if (!String.IsNullOrEmpty(tbRed.Text) && !String.IsNullOrEmpty(tbGreen.Text) && !String.IsNullOrEmpty(tbBlue.Text))
                        {
                            color = Color.FromArgb(int.Parse(tbRed.Text), int.Parse(tbGreen.Text), int.Parse(tbBlue.Text));
                            nExistColor = color.ToArgb();
                        }
                    }
                    catch { }

                    if (nCommandValue == nExistColor)
                    {
                        button.Style.Add(HtmlTextWriterStyle.BorderColor, "#000");
                        // Removing the hover handlers stops mouse-out from resetting the selected
                        // swatch's black border to white.
                        button.Attributes.Remove("onmouseout");
                        button.Attributes.Remove("onmouseover");
                    }
                }
            }

            string strScriptMouseEvent = ChartHelper.GetColorChangeScript();

            string sScriptFormat = "onColorChange('{0}', '{1}', '{2}', '{3}');";
            string script = string.Format(sScriptFormat, divColor.ClientID, tbRed.ClientID, tbGreen.ClientID, tbBlue.ClientID);

            // ScriptManager.GetCurrent needs a ScriptManager on the page. The shared script is
            // registered through ClientScript only on full page loads.
            if (ScriptManager.GetCurrent(Page).IsInAsyncPostBack == false)
            {
                if (!Page.ClientScript.IsStartupScriptRegistered(RegistrationKey))
                    Page.ClientScript.RegisterStartupScript(Page.GetType(), RegistrationKey, strScriptMouseEvent, true);
            }
            // A fresh Guid key makes this per-instance call run on every render, partial postbacks
            // included, without clashing with other pickers.
            ScriptManager.RegisterStartupScript(divColor, typeof(HtmlGenericControl), Guid.NewGuid().ToString("N"), script, true);

            // The same call on keyup updates the preview as each box is edited.
            tbRed.Attributes.Add("onkeyup", script);
            tbGreen.Attributes.Add("onkeyup", script);
            tbBlue.Attributes.Add("onkeyup", script);

            base.OnPreRender(e);
        }

        private void BindDynamicButtons()
        {
            ColorList.ItemDataBound += new RepeaterItemEventHandler(ColorList_ItemDataBound);
            foreach (RepeaterItem ri in ColorList.Items)
            {
                LinkButton button = (ri.FindControl("ColorButton") as LinkButton);
                if (null != button)
                    button.Command += new CommandEventHandler(ColorButton_Command);
            }
        }
        private void SetProperties()
        {
            // set colorPick label to value of ColorLabel
            ltrSelectColorCaption.Text = SelectColorCaption;
            ltrColor.Text = ColorLabel;
        }
        private void SetColorNodes()
        {
            // set dataSource nodes
            ColorList.DataSource = ChartHelper.GetChartColors();
            ColorList.DataBind();
        }

        private void ColorList_ItemDataBound(object sender, RepeaterItemEventArgs e)
        {
            LinkButton button = (e.Item.FindControl("ColorButton") as LinkButton);
            // DataItem.ToString() gives the color string that becomes both the swatch background
            // and its CommandArgument.
            button.Command += new CommandEventHandler(ColorButton_Command);
            SetColorButton(button, e.Item.DataItem.ToString());
        }
        private void SetColorButton(LinkButton button, string strColorName)
        {
            button.Style.Add(HtmlTextWriterStyle.BackgroundColor, strColorName);
            button.Style.Add(HtmlTextWriterStyle.BorderColor, "rgb(255, 255, 255)");
            // Hovering toggles the border between black and white; OnPreRender removes these
            // handlers from the selected swatch.
            button.Attributes.Add("onmouseout", "this.style.borderColor='#fff'");
            button.Attributes.Add("onmouseover", "this.style.borderColor='#000'");

            button.CommandArgument = strColorName;
        }
        private void ColorButton_Command(object sender, CommandEventArgs e)
        {
            int nCommandValue = ChartHelper.RgbStringToArgb(e.CommandArgument.ToString());
            tbRed.Text = Color.FromArgb(nCommandValue).R.ToString();
            tbGreen.Text = Color.FromArgb(nCommandValue).G.ToString();
            tbBlue.Text = Color.FromArgb(nCommandValue).B.ToString();

            // Rebinding restores default styles on every swatch, so OnPreRender then highlights
            // only the newly chosen one.
            SetColorNodes();
        }
    }
}
