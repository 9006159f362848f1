/*
 * A ComboBox whose text is set to normal weight and where pressing Delete selects the first item,
 * so a placeholder or empty entry at index 0 can act as a reset.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    /// <summary>
    /// A ComboBox with extended support for better keyboard input.
    /// </summary>
    public class ComboBoxEx : ComboBox
    {
        #region Initialization

        public ComboBoxEx()
        {
            this.KeyDown += new KeyEventHandler(ComboBoxEx_KeyDown);
            FontWeight = FontWeights.Normal;
        }

        #endregion Initialization

        #region Basic event handling

        void ComboBoxEx_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                // Works regardless of the current selection; repeated Delete presses keep index 0.
                this.SelectedIndex = 0;
            }
        }

        #endregion Basic event handling
    }
}
