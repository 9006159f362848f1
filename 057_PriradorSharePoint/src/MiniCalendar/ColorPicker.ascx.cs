/*
 * Server-side code for a colour-picker user control: a repeater of swatch link buttons fed by
 * CalendarUtils.GetColorList, plus red, green and blue text boxes that hold the chosen colour.
 * Clicking a swatch raises ColorButton_Command, which splits the swatch colour into the three
 * boxes. The host presets the boxes with SetColorFields and reads them back with GetRgbString. At
 * pre-render the captions are copied from the two internal properties, the swatch matching the
 * boxes gets a fixed black border, and client script is registered so the preview div follows
 * typing in the boxes.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Drawing;

namespace Prirador.SharePoint.MiniCalendar
{
  public class ColorPicker : UserControl
  {
    /// <summary>
    /// Key for the shared colour-change script, so several pickers on one page emit it only once.
    /// </summary>
    internal const string StartupScriptKey = "C577D1CD-B1AC-4566-8721-BB4B50D7F79E";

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

    /// <summary>
    /// Copied into ltrSelectColorCaption at pre-render, so the host must set it before then.
    /// </summary>
    internal string SelectColorCaption { get; set; }

    /// <summary>
    /// Copied into ltrColor at pre-render.
    /// </summary>
    internal string ColorValueText { get; set; }

    /// <summary>
    /// Rebinds the swatch repeater; each bind raises ColorList_ItemDataBound once per colour, which
    /// styles that button and wires its Command event.
    /// </summary>
    private void CreateData()
    {
      ColorList.DataSource = CalendarUtils.GetColorList();
      ColorList.DataBind();
    }

    protected override void OnInit(EventArgs e)
    {
      ColorList.ItemDataBound += new RepeaterItemEventHandler(ColorList_ItemDataBound);
      // Wires any items the repeater already holds at init, which ItemDataBound does not reach.
      foreach (RepeaterItem item in ColorList.Items)
      {
        LinkButton cbutton = item.FindControl("ColorButton") as LinkButton;
        if (cbutton != null)
          cbutton.Command += new CommandEventHandler(ColorButton_Command);
      }
      base.OnInit(e);
    }

    private void ColorList_ItemDataBound(object sender, RepeaterItemEventArgs e)
    {
      LinkButton cbutton = e.Item.FindControl("ColorButton") as LinkButton;
      cbutton.Command += new CommandEventHandler(ColorButton_Command);
      ColorButtonSetting(cbutton, e.Item.DataItem.ToString());
    }

    /// <summary>
    /// The swatch background is the list colour, with a white border that turns black on hover. The
    /// same colour string becomes the command argument that is parsed on click.
    /// </summary>
    private void ColorButtonSetting(LinkButton l, string color)
    {
      l.Style.Add(HtmlTextWriterStyle.BackgroundColor, color);
      l.Style.Add(HtmlTextWriterStyle.BorderColor, "rgb(255, 255, 255)");
      l.Attributes.Add("onmouseout", "this.style.borderColor='#fff'");
      l.Attributes.Add("onmouseover", "this.style.borderColor='#000'");
      l.CommandArgument = color;
    }

    private void ColorButton_Command(object sender, CommandEventArgs e)
    {
      // ParseRgbColor yields a packed ARGB int that Color.FromArgb(int) splits, e.g. 0x00FF8000
      // gives R 255, G 128, B 0; CreateData then rebinds the swatches.
      int ic = CalendarUtils.ParseRgbColor(e.CommandArgument.ToString());
      tbRed.Text = Color.FromArgb(ic).R.ToString();
      tbGreen.Text = Color.FromArgb(ic).G.ToString();
      tbBlue.Text = Color.FromArgb(ic).B.ToString();
      CreateData();
    }

    internal void SetColorFields(int c)
    {
      tbRed.Text = Color.FromArgb(c).R.ToString();
      tbGreen.Text = Color.FromArgb(c).G.ToString();
      tbBlue.Text = Color.FromArgb(c).B.ToString();
    }

    /// <summary>
    /// The box texts are not parsed here: "12", "34", "56" give "rgb(12, 34, 56)".
    /// </summary>
    internal string GetRgbString()
    {
      return string.Format("rgb({0}, {1}, {2})", tbRed.Text, tbGreen.Text, tbBlue.Text);
    }

    public void SetDisplay(bool bShow)
    {
      // Hiding writes display:none and showing writes an empty display value; an existing display
      // key is updated rather than added a second time.
      string s = (bShow) ? string.Empty : "none";
      if (panelColorPicker.Style[HtmlTextWriterStyle.Display] != null)
      {
        panelColorPicker.Style[HtmlTextWriterStyle.Display] = s;
      }
      else
      {
        panelColorPicker.Style.Add(HtmlTextWriterStyle.Display, s);
      }
    }

    protected override void CreateChildControls()
    {
      CreateData();
      base.CreateChildControls();
    }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);
    }

    protected override void OnPreRender(EventArgs e)
    {
      ltrSelectColorCaption.Text = SelectColorCaption;
      ltrColor.Text = ColorValueText;

      // 設定被選取的顏色框線
      foreach (RepeaterItem item in ColorList.Items)
      {
        LinkButton cbutton = item.FindControl("ColorButton") as LinkButton;
        if (cbutton != null)
        {
          int c = CalendarUtils.ParseRgbColor(cbutton.CommandArgument);
          // This fallback survives when the boxes are empty, non-numeric or outside 0–255, because
          // int.Parse or Color.FromArgb then throws and the catch leaves rc unchanged.
          int rc = System.Drawing.Color.Empty.ToArgb();

          try
          {
            // The three-argument FromArgb sets alpha to 255, so boxes 255, 0, 0 give ARGB
            // 0xFFFF0000, which is -65536.
            Color user_color = Color.FromArgb(int.Parse(tbRed.Text), int.Parse(tbGreen.Text), int.Parse(tbBlue.Text));
            rc = user_color.ToArgb();
          }
          catch
          {
          }

          if (c == rc)
          {
            // The hover handlers are removed so that a mouse-out cannot reset the selected
            // swatch's border to white.
            cbutton.Style.Add(HtmlTextWriterStyle.BorderColor, "#000");
            cbutton.Attributes.Remove("onmouseout");
            cbutton.Attributes.Remove("onmouseover");
          }
        }
      }

      // JScript
      string initScript = CalendarUtils.GetColorChangeScript();
      string script = string.Format("onColorChange('{0}', '{1}', '{2}', '{3}');",
        divColor.ClientID, tbRed.ClientID, tbGreen.ClientID, tbBlue.ClientID);

      // The shared script is added once per full page load and skipped during async postbacks.
      if (!ScriptManager.GetCurrent(this.Page).IsInAsyncPostBack &&
        !this.Page.ClientScript.IsStartupScriptRegistered(StartupScriptKey))
      {
        this.Page.ClientScript.RegisterStartupScript(this.GetType(), StartupScriptKey, initScript, true);
      }
      // This is registered through ScriptManager on divColor with a fresh GUID key, so the
      // per-instance preview call runs on every render, partial postbacks included.
      ScriptManager.RegisterStartupScript(divColor, this.GetType(), Guid.NewGuid().ToString("N"), script, true);
      // Typing in any of the boxes re-runs the same call to refresh the preview.
      tbRed.Attributes.Add("onkeyup", script);
      tbGreen.Attributes.Add("onkeyup", script);
      tbBlue.Attributes.Add("onkeyup", script);
      base.OnPreRender(e);
    }
  }
}
