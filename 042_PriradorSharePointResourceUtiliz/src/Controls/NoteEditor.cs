namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Written from its callers (the Note cell's editing template of GridColumnFactory and of 056's
    /// TaskColumnFactory, which bind Text two-way): a multi-line plain text box, as NotePropertyControl edits a note.
    /// </summary>
    public class NoteEditor : TextBox
    {
        public NoteEditor()
        {
            AcceptsReturn = true;
            TextWrapping = TextWrapping.Wrap;
        }
    }
}
