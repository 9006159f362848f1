// Stand-in for FreeTextBox (FreeTextBoxControls.FreeTextBox), the HTML editor control: a plain multi-line
// text box holding the HTML as text, with the settings the callers set. Not FreeTextBox.
using System.Web.UI.WebControls;

namespace FreeTextBoxControls
{
    public enum BreakMode { Paragraph, LineBreak }
    public enum TabMode { InsertSpaces, NextControl, Disabled }
    public enum ToolbarStyleConfiguration { Office2000, OfficeXP, Office2003, OfficeMac, NotSet }

    public class FreeTextBox : TextBox
    {
        public FreeTextBox() { TextMode = TextBoxMode.MultiLine; }
        public BreakMode BreakMode { get; set; }
        public ToolbarStyleConfiguration ButtonSet { get; set; }
        public bool DisableIEBackButton { get; set; }
        public bool RemoveServerNameFromUrls { get; set; }
        public TabMode TabMode { get; set; }
    }
}
