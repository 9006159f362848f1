/*
 * Renders a small color picker made of a dropdown of preset swatches, a hex text box and a preview
 * div, linked by client-side handlers. CreateChildControls fills the dropdown from
 * Utilities.GetColorsList, and each option gets its converted hex value as both its value and its
 * inline background style. OnPreRender paints the preview from the current HexValue, registers the
 * shared handler scripts, and attaches keyup and change handlers that receive the client IDs of
 * the controls. PriradorDropDownList renders the options itself so that the per-option style
 * attributes and the raw text reach the page.
 */
using System;
using System.Web.UI;
using System.Web;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections;

namespace Prirador.SharePoint.Calendar.Templates
{
    public class SmallColorPicker : System.Web.UI.UserControl
    {
        protected HtmlGenericControl divColor;
        protected TextBox txtHexColor;
        protected PriradorDropDownList ddSelectColor;

        /// <summary>
        /// Reads and writes the text box directly, with no validation, so whatever the client typed
        /// or picked is returned.
        /// </summary>
        public string HexValue
        {
            get { return txtHexColor.Text; }
            set { txtHexColor.Text = value; }
        }

        protected override void CreateChildControls()
        {
            FillDrList();
            base.CreateChildControls();
        }

        /// <summary>
        /// Clearing first keeps a repeated call from duplicating options; the first option is a
        /// localized prompt with an empty value, so picking it yields an empty string.
        /// </summary>
        private void FillDrList()
        {
            ArrayList al = Utilities.GetColorsList();
            ddSelectColor.Items.Clear();
            ddSelectColor.Items.Add(new ListItem(Utilities.GetLocalizedString("DataToolPart_SelectColor"), ""));
            foreach (string color in al)
            {
                var rgbColor = Utilities.ConvertRgbToHex(color);
                ListItem li = new ListItem();
                li.Value = rgbColor;
                // Two non-breaking-space entities make the option show only its colored
                // background; PriradorDropDownList writes this text unencoded, so the entities
                // survive.
                li.Text = "&nbsp;&nbsp;";
                li.Attributes.Add("style", "background-color:" + rgbColor + ";");
                ddSelectColor.Items.Add(li);
            }
        }


        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
        }

        internal const string ColorPickerScriptKey = "FF1490F7-1A7E-42be-94DD-53EAD465E38A";
        internal const string ColorPickerDropDownScriptKey = "3CBF2080-527D-4221-AB92-167B2DD7AFEE";
		
		protected override void OnPreRender(EventArgs e)
        {
            // An empty value leaves the preview with its default background.
            if (!String.IsNullOrEmpty(HexValue))
            {
                divColor.Style.Add(HtmlTextWriterStyle.BackgroundColor, HexValue);
            }

            var colorChangeInclude = Utilities.SmallColorChangeScript();
            var colorDropDownInclude = Utilities.SmallColorDropDownChangeScript();
			
			var smallColorChangeScript = string.Format("onSmallColorChange('{0}', '{1}');", divColor.ClientID, txtHexColor.ClientID);
            var smallColorDDChangeScript = string.Format("onSmallColorDDChange('{0}', '{1}', '{2}');", ddSelectColor.ClientID, txtHexColor.ClientID, divColor.ClientID);

            // Both include scripts go through Page.ClientScript only on a full request, under
            // fixed keys, so several pickers on one page register each script once.
            if (!ScriptManager.GetCurrent(this.Page).IsInAsyncPostBack)
            {
                if (!this.Page.ClientScript.IsStartupScriptRegistered(ColorPickerScriptKey))
                    this.Page.ClientScript.RegisterStartupScript(this.Page.GetType(), ColorPickerScriptKey, colorChangeInclude, true);

                if (!this.Page.ClientScript.IsStartupScriptRegistered(ColorPickerDropDownScriptKey))
                    this.Page.ClientScript.RegisterStartupScript(this.Page.GetType(), ColorPickerDropDownScriptKey, colorDropDownInclude, true);
            }

            // This call runs on every request, async postbacks included, and its fresh Guid key
            // never matches an earlier one, so it is never deduplicated.
            ScriptManager.RegisterStartupScript(divColor, typeof(HtmlGenericControl),
                System.Guid.NewGuid().ToString("N"), colorDropDownInclude, true);
			
            this.txtHexColor.Attributes.Add("onkeyup", smallColorChangeScript);
            this.ddSelectColor.Attributes.Add("onchange", smallColorDDChangeScript);

            base.OnPreRender(e);
        }
    }
	
	public class PriradorDropDownList : DropDownList
    {
        public PriradorDropDownList() : base()
        {
        }

        /// <summary>
        /// The stock DropDownList render drops ListItem attributes and encodes text; this one
        /// writes only style and onclick from the attributes, and writes Text unencoded after
        /// turning spaces into &amp;nbsp;, so "a b" becomes "a&amp;nbsp;b".
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            RenderBeginTag(writer);
            foreach (ListItem item in Items)
            {
                writer.WriteBeginTag("option");
                writer.WriteAttribute("value", item.Value);
                if (item.Selected)
                {
                    writer.WriteAttribute("selected", "");
                }
                if (!item.Enabled)
                {
                    writer.WriteAttribute("disabled", "");
                }
                if (item.Attributes["style"] != null)
                {
                    writer.WriteAttribute("style", item.Attributes["style"]);
                }
                if (item.Attributes["onclick"] != null)
                {
                    writer.WriteAttribute("onclick", item.Attributes["onclick"]);
                }
                writer.Write('>');
                writer.Write(item.Text.Replace(" ", "&nbsp;"));
                writer.WriteEndTag("option");
            }
            RenderEndTag(writer);
        }



    }
}
