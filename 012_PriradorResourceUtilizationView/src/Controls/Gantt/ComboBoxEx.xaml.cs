/*
 * A ComboBox that starts with normal font weight and selects index 0, the first item, when Delete
 * is pressed, by handling its own KeyDown event.
 */
namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    
    
    public class ComboBoxEx : System.Windows.Controls.ComboBox {
        
        public ComboBoxEx() {
            this.KeyDown += new System.Windows.Input.KeyEventHandler(this.OnKeyDown);
            this.FontWeight = System.Windows.FontWeights.Normal;
        }

        private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if ((e.Key == System.Windows.Input.Key.Delete)) {
                this.SelectedIndex = 0;
            }
        }
    }
}
