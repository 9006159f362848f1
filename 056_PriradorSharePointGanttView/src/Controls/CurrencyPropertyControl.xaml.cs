/*
 * Edits a currency field as free text in a user control that gives its name, required state and
 * value to a property form. Every text change raises PropertyChanged for FieldValue, so listeners
 * see edits as they are typed. The required flag and the warning are held only as the visual state
 * of the name label and the warning element.
 */
using System.ComponentModel;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Prirador.SharePoint.GanttView.Controls
{
    public partial class CurrencyPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
    {  
        public CurrencyPropertyControl()
        {
            InitializeComponent();

            // The handler is attached after InitializeComponent because the named text box exists
            // only once the markup has loaded.
            fieldValue.TextChanged += new TextChangedEventHandler(OnFieldValueTextChanged);
        }
        void OnFieldValueTextChanged(object sender, TextChangedEventArgs e)
        {
            OnPropertyChanged("FieldValue");
        }
        public string FieldName
        {
            get { return fielName.Text; }
            set { fielName.Text = value; }
        }
        string[] contentTypes;
        public string[] ContentTypes {
            get {
                return contentTypes;
            }
            set {
                contentTypes = value;
            }
        }
        public object FieldValue {
            get {
                // The value is the raw text with no parsing into a number; an empty box gives an
                // empty string.
                string text = fieldValue.Text;
                return text;
            }
            set {
                // Assigning Text also fires TextChanged, so setting FieldValue raises
                // PropertyChanged too.
                fieldValue.Text = value.ToString();
            }
        }
        public bool Required
        {
            // Required is read back from the label's font weight, so any other change to that
            // weight changes what this getter reports.
            get { return fielName.FontWeight == FontWeights.Bold; }
            set
            {
                if (value == true)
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
        int currencyLocaleId;
        public int CurrencyLocaleId
        {
            get { return currencyLocaleId; }
            set { currencyLocaleId = value; }
        }

        void OnPropertyChanged(string propertyName)
        {
            if (this.propertyChanged != null)
                this.propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        event PropertyChangedEventHandler propertyChanged;
        public event PropertyChangedEventHandler PropertyChanged
        {
            // Handlers are kept in a private delegate that is combined and removed by hand;
            // OnPropertyChanged invokes it only when at least one handler is attached.
            add { this.propertyChanged = (PropertyChangedEventHandler)Delegate.Combine(this.propertyChanged, value); }
            remove { this.propertyChanged = (PropertyChangedEventHandler)Delegate.Remove(this.propertyChanged, value); }
        }


        public void ShowWarning()
        {
            requiredFieldWarning.Visibility = Visibility.Visible;
        }

        public void HideWarning()
        {
            requiredFieldWarning.Visibility = Visibility.Collapsed;
        }
    }
}
