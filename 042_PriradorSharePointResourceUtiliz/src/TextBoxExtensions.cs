namespace Prirador.SharePoint.ResourceUtilizationView
{
    using System.Windows.Controls;
    using System.Windows.Data;

    /// <summary>Written from their callers (056's Choice and MultiChoice property controls): a fill-in text box inside a choice.</summary>
    internal static class TextBoxExtensions
    {
        /// <summary>Keeps typed keys in the text box, so the check box or radio button around it does not take them.</summary>
        public static void EnableKeyDown(this TextBox textBox)
        {
            textBox.KeyDown += (sender, e) => e.Handled = true;
        }

        /// <summary>Reads the bound text again.</summary>
        public static void UpdateTarget(this TextBox textBox)
        {
            BindingOperations.GetBindingExpression(textBox, TextBox.TextProperty)?.UpdateTarget();
        }
    }
}
