/*
 * Compact colour picker: a hex text box, a preview div and a drop-down of preset swatches built
 * from the same colour list the full picker uses. The host reads and sets the colour through
 * HexValue. At pre-render the preview takes that colour, and client handlers are attached so that
 * typing a hex value or choosing a swatch updates the box and the preview in the browser. The
 * drop-down is the derived list class below, whose own rendering keeps each option's inline
 * background style.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.MiniCalendar
{
  public class SmallColorPicker : UserControl
  {
    // JScript key
    internal const string HexScriptKey = "236A0338-383E-4ba4-BB4B-D5CFC1B33723";
    internal const string DropDownScriptKey = "EE70AC5E-AF91-4977-BE00-D7A354CB9AAF";

    protected HtmlGenericControl divColor;
    protected TextBox txtHexColor;
    protected PriradorDropDownList ddSelectColor;

    /// <summary>
    /// Reads and writes the text box directly; nothing else stores the colour.
    /// </summary>
    public string HexValue
    {
      get { return txtHexColor.Text; }
      set { txtHexColor.Text = value; }
    }

    protected override void CreateChildControls()
    {
      CreateData();
      base.CreateChildControls();
    }

    private void CreateData()
    {
      ArrayList lcolor = CalendarUtils.GetColorList();
      // Clearing first stops the list from doubling if child controls are created again. The first
      // item has an empty value and serves as the prompt.
      ddSelectColor.Items.Clear();
      ddSelectColor.Items.Add(new ListItem(CalendarUtils.GetLocalizedString("DataToolPart_SelectColor"), ""));

      foreach (string sc in lcolor)
      {
        // Each list colour is converted to hex and used both as the option value and as its
        // background. The option text is two non-breaking spaces, so only the colour shows.
        string sangColor = CalendarUtils.ParseRgbToHex(sc);
        ListItem li = new ListItem();
        li.Value = sangColor;
        li.Text = "&nbsp;&nbsp;";
        li.Attributes.Add("style", "background-color:" + sangColor + ";");
        ddSelectColor.Items.Add(li);
      }
    }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);
    }

    protected override void OnPreRender(EventArgs e)
    {
      // An empty hex value leaves the preview background untouched.
      if (!string.IsNullOrEmpty(HexValue))
      {
        divColor.Style.Add(HtmlTextWriterStyle.BackgroundColor, HexValue);
      }

      // JScript
      string initScript = CalendarUtils.GetSmallColorChangeScript();
      string initddScript = CalendarUtils.GetSmallColorDropDownChangeScript();
      string script = string.Format("onSmallColorChange('{0}', '{1}');",
        divColor.ClientID, txtHexColor.ClientID);
      string ddscript = string.Format("onSmallColorDDChange('{0}', '{1}', '{2}');",
        ddSelectColor.ClientID, txtHexColor.ClientID, divColor.ClientID);

      // Both shared scripts are registered under the page's type once per full load and skipped
      // during async postbacks.
      if (!ScriptManager.GetCurrent(this.Page).IsInAsyncPostBack)
      {
        if (!this.Page.ClientScript.IsStartupScriptRegistered(HexScriptKey))
        {
          this.Page.ClientScript.RegisterStartupScript(this.Page.GetType(), HexScriptKey, initScript, true);
        }
        if (!this.Page.ClientScript.IsStartupScriptRegistered(DropDownScriptKey))
        {
          this.Page.ClientScript.RegisterStartupScript(this.Page.GetType(), DropDownScriptKey, initddScript, true);
        }
      }
      // The drop-down script is also pushed through ScriptManager with a fresh key on every
      // render, so it reaches the browser after partial postbacks as well.
      ScriptManager.RegisterStartupScript(divColor, typeof(HtmlGenericControl), Guid.NewGuid().ToString("N"), initddScript, true);

      txtHexColor.Attributes.Add("onkeyup", script);
      ddSelectColor.Attributes.Add("onchange", ddscript);
      base.OnPreRender(e);
    }
  }

  /// <summary>
  /// Writes the option tags itself so that each item's inline style and onclick attributes are
  /// emitted; no other item attributes are written.
  /// </summary>
  public class PriradorDropDownList : DropDownList
  {
    public PriradorDropDownList() : base() { }

    protected override void Render(HtmlTextWriter writer)
    {
      RenderBeginTag(writer);
      foreach (ListItem item in this.Items)
      {
        writer.WriteBeginTag("option");
        writer.WriteAttribute("value", item.Value);
        if (item.Selected) { writer.WriteAttribute("selected", ""); }
        if (!item.Enabled) { writer.WriteAttribute("disabled", ""); }
        if (item.Attributes["style"] != null) { writer.WriteAttribute("style", item.Attributes["style"]); }
        if (item.Attributes["onclick"] != null) { writer.WriteAttribute("onclick", item.Attributes["onclick"]); }
        writer.Write('>');
        // Item text is written without HTML encoding, so the "&nbsp;" entities in the colour list
        // reach the browser as spaces.
        writer.Write(item.Text.Replace(" ", "&nbsp;"));
        writer.WriteEndTag("option");
      }
      RenderEndTag(writer);
    }
  }
}
