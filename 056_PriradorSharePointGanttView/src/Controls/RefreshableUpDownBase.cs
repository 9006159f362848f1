/*
 * Adds IRefreshable to the up-down base. RefreshValue reads the template text box's current text
 * and applies it, so text that was typed but not yet committed becomes the Value.
 */
using System.Windows.Controls;
using Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls
{
    public abstract class RefreshableUpDownBase<T> : UpDownBase<T>, IRefreshable
    {
        protected RefreshableUpDownBase()
        {
        }


        #region Implementation of IRefreshable

        public void RefreshValue()
        {
            TextBox textBox = this.GetTemplateChild<TextBox>(refreshTemplate: true);
            this.ApplyValue(textBox.Text);
        }

        #endregion
    }

}
