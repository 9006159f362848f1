/*
 * Lets callers bring an up-down control's Value into line with its text: RefreshValue takes the
 * first TextBox among the control's visual descendants and passes its text to ApplyValue.
 */
namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;

    public abstract class RefreshableUpDownBase<T> : UpDownBase<T>, IRefreshableControl
    {
        protected RefreshableUpDownBase()
        {
        }

        public void RefreshValue()
        {
            System.Windows.Controls.TextBox textBox = VisualTreeHelpers.FindFirstDescendant<System.Windows.Controls.TextBox>(this, true);
            base.ApplyValue(textBox.Text);
        }
    }
}
