/*
 * A labelled property editor whose value is picked from a combo box. A bold label and a visible
 * sign mark a required field, and ShowWarning and HideWarning toggle a separate warning element.
 * CreateView builds the combo from Choices and preselects FieldValue, so both must be set before
 * it runs. After that, each selection is written back to FieldValue and ValueChanged is raised.
 * Within this class ContentTypes is only stored and returned.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
    public partial class ContentTypePropertyControl : UserControl, IPropertyControl
    {

        #region Fields

        /// <summary>
        /// Read only when CreateView builds the combo, so changing it later does not refresh an
        /// existing view.
        /// </summary>
        private string[] choices;
        private string[] contentTypes;
        private object value;

        #endregion

        #region Events

        public event EventHandler<EventArgs> ValueChanged;

        #endregion

        #region Constructor

        public ContentTypePropertyControl()
        {
            InitializeComponent();
        }

        #endregion

        #region Properies

        public string[] Choices
        {
            get
            {
                return choices;
            }
            set
            {
                 choices = value;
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
            get
            {
                return contentTypes;
            }
            set
            {
                contentTypes = value;
            }
        }

        public object FieldValue
        {
            get
            {
               return this.value;
            }
            set
            {
                this.value = value;
            }
        }

        /// <summary>
        /// Required is derived from the label's font weight rather than a flag, so anything else
        /// that sets the label bold also makes this report true.
        /// </summary>
        public bool Required
        {
            get
            {
                return fielName.FontWeight == FontWeights.Bold;
            }
            set
            {
                if (value)
                {
                    fielName.FontWeight = FontWeights.Bold;
                    fielReuquiredSign.Visibility = Visibility.Visible;
                }
                else
                {
                    fielName.FontWeight = FontWeights.Normal;
                    fielReuquiredSign.Visibility = Visibility.Collapsed;
                }            
            }
        }

        #endregion

        #region IPropertyControl Methods

        public void CreateView()
        {
            // Clearing first means a repeated call replaces the combo instead of stacking another
            // one beside it.
            valueStackPanel.Children.Clear();
            var combo = new ComboBox();
            combo.ItemsSource = Choices;
            // The preselection happens before the handler is attached, so showing the stored value
            // does not raise ValueChanged.
            combo.SelectedValue = FieldValue;
            combo.SelectionChanged += new SelectionChangedEventHandler(combo_SelectionChanged);
            valueStackPanel.Children.Add(combo);
        }

        void combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The value is stored before the event is raised, so handlers that read FieldValue see
            // the new selection.
            FieldValue = ((ComboBox)sender).SelectedValue;
            if(ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);
        }

        public void ShowWarning()
        {
            requiredFieldWarning.Visibility = Visibility.Visible;
        }

        public void HideWarning()
        {
            requiredFieldWarning.Visibility = Visibility.Collapsed;
        }

        #endregion
    }
}
