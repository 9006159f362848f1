/*
 * Provides a color picker user control: the user either clicks a swatch in a repeater or types
 * red, green and blue values into three text boxes. CreateChildControls rebinds the swatches from
 * WebPartHelpers.GetColorsDataSource and styles each one as it binds. A click copies the swatch's
 * channels into the boxes and rebinds. At prerender the swatch matching the typed values is
 * outlined, and client script is registered so that typing calls onColorChange for this instance's
 * preview element. Owners set CaptionText and ColorText, which reach the literals only at
 * prerender, and read the result through GetRgbColor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Drawing;
using Prirador.ClockAndWeather.WebPart;
using System.Web.UI;

namespace Prirador.ClockAndWeather.CONTROLTEMPLATES
{
    public class ColorPicker : System.Web.UI.UserControl
    {
        //const
        internal const string StartupScriptKey = "8092E2A6-E0D1-4e2c-B00A-594F2E523510";

        //private fields
        private string _headerText;
        private string _colorHeaderText;       

        //protected filds
        protected UpdatePanel upColor;
        protected Panel panelColorPicker;
        protected Literal ltrSelectColorCaption;
        protected Repeater ColorList;
        protected HtmlGenericControl divColor;
        protected Literal ltrColor;
        protected TextBox tbRed;
        protected RangeValidator rvRed;
        protected TextBox tbGreen;
        protected RangeValidator rvGreen;
        protected TextBox tbBlue;
        protected RangeValidator rvBlue;


        internal string CaptionText
        {
            get { return _headerText; }
            set { _headerText = value; }
        }
        internal string ColorText
        {
            get { return _colorHeaderText; }
            set { _colorHeaderText = value; }
        }

        /// <summary>
        /// Splits a packed ARGB integer into decimal channel strings and ignores alpha; for
        /// example, 0xFF336699 gives 51, 102 and 153.
        /// </summary>
        internal void SetColorFields(int colorTMP)
        {
            tbRed.Text = Color.FromArgb(colorTMP).R.ToString();
            tbGreen.Text = Color.FromArgb(colorTMP).G.ToString();
            tbBlue.Text = Color.FromArgb(colorTMP).B.ToString();
        }

        public bool IsEnabled
        {
            get
            {
                // Defaults to true when never set; the value survives postbacks in view state, and
                // OnLoad copies it to the three text boxes.
                return ViewState["_IsEnabled"] == null ?
                    true : (bool)ViewState["_IsEnabled"];
            }
            set
            {
                ViewState["_IsEnabled"] = value;
            }
        }


        internal string GetRgbColor()
        {
            // Uses the raw text box contents without parsing, so boxes holding 51, 102 and 153
            // yield rgb(51, 102, 153), and unchecked input passes straight through.
            return string.Format("rgb({0}, {1}, {2})", tbRed.Text, tbGreen.Text, tbBlue.Text);
        }

        public void SetDisplay(bool bShow)
        {
            string displayStyle = bShow ? "" : "none";

            if (panelColorPicker.Style[HtmlTextWriterStyle.Display] != null)
            {
                panelColorPicker.Style[HtmlTextWriterStyle.Display] = displayStyle;
            }
            else
            {
                panelColorPicker.Style.Add(HtmlTextWriterStyle.Display, displayStyle);
            }
        }
        protected override void OnInit(EventArgs e)
        {
            InitializeColorList();
            base.OnInit(e);
        }

        protected override void CreateChildControls()
        {
            // Rebinding runs ItemDataBound for every swatch, so styles, hover scripts and Command
            // handlers are reattached on each request.
            BindColorRepeater();
            base.CreateChildControls();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            tbBlue.Enabled = IsEnabled;
            tbGreen.Enabled = IsEnabled;
            tbRed.Enabled = IsEnabled;
        }

        protected override void OnPreRender(EventArgs e)
        {
            InitControlText();
            // Outlines the swatch whose color equals the typed values. Its hover scripts are
            // removed so that mouseout cannot reset the black border.
            foreach (RepeaterItem item in ColorList.Items)
            {
                LinkButton btn = item.FindControl("ColorButton") as LinkButton;
                if (btn != null)
                {
                    int tmpColor = WebPartHelpers.RgbToArgb(btn.CommandArgument);
                    System.Drawing.Color ct = System.Drawing.Color.Empty;
                    // This fallback is kept when a box cannot be parsed or holds a number outside
                    // 0–255, because FromArgb then throws and the empty catch leaves it unchanged.
                    int nw = ct.ToArgb(); //create nonexisting color
                    try
                    {
                        System.Drawing.Color c = System.Drawing.Color.FromArgb(
                            int.Parse(tbRed.Text), int.Parse(tbGreen.Text), int.Parse(tbBlue.Text));
                        nw = c.ToArgb(); // create real color from tytbRed,tbGreen and tbBlue
                    }
                    catch
                    {
                    }
                    if (tmpColor == nw)
                    {
                        btn.Style.Add(HtmlTextWriterStyle.BorderColor, "#000");
                        btn.Attributes.Remove("onmouseout");
                        btn.Attributes.Remove("onmouseover");
                    }
                }
            }

            string getUpdateScript = WebPartHelpers.GetColorChangeScript();
            string updateScript = "onColorChange('{0}', '{1}', '{2}', '{3}');";
            // Client ids are unique per instance. Each instance's call is registered under a fresh
            // Guid key, so it is emitted on every request, including async postbacks, while the
            // shared script is registered once per page and only on full postbacks.
            string script = string.Format(updateScript, divColor.ClientID, tbRed.ClientID, tbGreen.ClientID, tbBlue.ClientID);

            // Registe common function for all instances od ColorPicker control
            if (!ScriptManager.GetCurrent(Page).IsInAsyncPostBack && !Page.ClientScript.IsStartupScriptRegistered(StartupScriptKey))
                Page.ClientScript.RegisterStartupScript(Page.GetType(), StartupScriptKey, getUpdateScript, true);

            // Add handleres for input
            ScriptManager.RegisterStartupScript(divColor, typeof(HtmlGenericControl), Guid.NewGuid().ToString("N"), script, true);
            // The same call runs on every keyup in any of the three boxes, so the preview follows
            // typing without a postback.
            tbRed.Attributes.Add("onkeyup", script);
            tbGreen.Attributes.Add("onkeyup", script);
            tbBlue.Attributes.Add("onkeyup", script);
            base.OnPreRender(e);
        }

        void InitializeColorList()
        {
            //find and init linkbutton color
            ColorList.ItemDataBound += new RepeaterItemEventHandler(dynamicRepeater_ItemDataBound);
            // Items that already exist get the Command handler here; items created by later
            // binding get it from dynamicRepeater_ItemDataBound.
            foreach (RepeaterItem i in ColorList.Items)
            {
                LinkButton btn = i.FindControl("ColorButton") as LinkButton;
                if (btn != null)
                {
                    btn.Command += new CommandEventHandler(btn_Command);
                }
            }
        }

        private void InitControlText()
        {
            ltrSelectColorCaption.Text = CaptionText;
            ltrColor.Text = ColorText;
        }

        private void BindColorRepeater()
        {
            ColorList.DataSource = WebPartHelpers.GetColorsDataSource();
            ColorList.DataBind();
        }


        /// <summary>
        /// Handles the ItemDataBound event of the dynamicRepeater control.
        /// Sets Commands handlers for repeater item
        /// </summary>
        private void dynamicRepeater_ItemDataBound(object sender, RepeaterItemEventArgs _e)
        {
            LinkButton btn = _e.Item.FindControl("ColorButton") as LinkButton;
            btn.Command += new CommandEventHandler(btn_Command);
            ElaborateDataBoundItem(btn, _e.Item.DataItem.ToString());
        }

        /// <summary>
        /// Elaborates the data bound item.
        /// </summary>
        /// <param name="e">The LinkButton.</param>
        /// <param name="colorString">The color string.</param>
        private void ElaborateDataBoundItem(LinkButton e, string colorString)
        {
            // The color string is both the swatch background and the CommandArgument, which
            // btn_Command and OnPreRender convert with WebPartHelpers.RgbToArgb.
            e.Style.Add(HtmlTextWriterStyle.BackgroundColor, colorString);
            // Unselected swatches get a white border that turns black only while hovered.
            e.Style.Add(HtmlTextWriterStyle.BorderColor, "rgb(255, 255, 255)");
            e.Attributes.Add("onmouseout", "this.style.borderColor='#fff'");
            e.Attributes.Add("onmouseover", "this.style.borderColor='#000'");
            e.CommandArgument = colorString;
        }

        /// <summary>
        /// Handles the Command event of the btn control.
        /// </summary>
        private void btn_Command(object sender, CommandEventArgs e)
        {
            // Copies the clicked swatch's channels into the boxes, then rebinds so the items are
            // recreated and OnPreRender can mark the new selection.
            int colr = WebPartHelpers.RgbToArgb(e.CommandArgument.ToString());
            tbRed.Text = Color.FromArgb(colr).R.ToString();
            tbGreen.Text = Color.FromArgb(colr).G.ToString();
            tbBlue.Text = Color.FromArgb(colr).B.ToString();
            BindColorRepeater();
        }
    }
}
