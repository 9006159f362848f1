/*
 * Shows a labelled drop-down editor for one field. The caller fills Choices and FieldValue and
 * then calls CreateView, which builds a ComboBox from them. Each later selection is written back
 * into FieldValue and announced through ValueChanged. Required and the warning methods only switch
 * the label's weight and whether the sign and warning elements are visible.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Prirador.ResourceUtilization.View.Controls 
{
    public partial class ContentTypePropertyControl : UserControl, Prirador.ResourceUtilization.View.Controls.IPropertyControl
    {
        private string[] _ContentTypeOptions;
        private string[] _ResourceUtilizationTypes;
        /// <summary>
        /// Holds the current value. CreateView reads it once, and after that only the combo box
        /// selection updates it, so setting it later does not move the shown selection.
        /// </summary>
        private object _FieldValue;

        public event EventHandler<EventArgs> ValueChanged;      
        public ContentTypePropertyControl()
        {
            InitializeComponent();
        }

        public string[] Choices
        {
            get
            {
                return _ContentTypeOptions;
            }
            set
            {
                _ContentTypeOptions = value;
            }
        }

        public string FieldName
        {
            get
            {
                return fielName.Text;
            }
            set
            {
                fielName.Text = value;
            }
        }

        public string[] ContentTypes
        {
            get { return this._ResourceUtilizationTypes; }
            set { this._ResourceUtilizationTypes = value; }
        }

        public object FieldValue
        {
            get { return _FieldValue; }
            set { _FieldValue = value; }
        }

        public bool Required
        {
            // Required is read back from the label's font weight, so anything else that makes the
            // label bold also makes this return true.
            get { return fielName.FontWeight == FontWeights.Bold; }
            set
            {
                if (value)
                {
                    fielName.FontWeight = FontWeights.Bold;
                    fielReuquiredSign.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    fielName.FontWeight = FontWeights.Normal;
                    fielReuquiredSign.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        public void CreateView()
        {
            // Clearing first means repeated calls replace the combo box instead of stacking
            // another one.
            valueStackPanel.Children.Clear();
            var valueCombox = new ComboBox();
            valueCombox.ItemsSource = Choices;
            valueCombox.SelectedValue = FieldValue;
            // The handler is attached after the starting selection is set, so showing the starting
            // value does not raise ValueChanged.
            valueCombox.SelectionChanged += new SelectionChangedEventHandler(valueCombox_SelectionChanged);
            valueStackPanel.Children.Add(valueCombox);
        }

        private void valueCombox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FieldValue = (sender as ComboBox).SelectedValue;
            if (ValueChanged != null)
            {
                ValueChanged(this, EventArgs.Empty);
            }
        }

        public void ShowWarning()
        {
            requiredFieldWarning.Visibility = System.Windows.Visibility.Visible;
        }

        public void HideWarning()
        {
            requiredFieldWarning.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}
