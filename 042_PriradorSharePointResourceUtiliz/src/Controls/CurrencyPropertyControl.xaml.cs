/*
 * Presents one labelled text field and reports edits through INotifyPropertyChanged under the name
 * FieldValue. The constructor wires the text box's TextChanged event to OnPropertyChanged, so each
 * change to the text, whether typed or assigned through FieldValue, raises PropertyChanged. The
 * required state is kept in the label's font weight rather than in a field. The warning shown by
 * ShowWarning and HideWarning is switched separately from that state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.ComponentModel;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
    public partial class CurrencyPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
    {
        #region prvate fields
        /// <summary>
        /// Stored and returned by CurrencyLocaleId as given, with no range check.
        /// </summary>
        private int _currencyLocaleId;
        private string[] _contentTypes;
        #endregion

        #region Constructor
        public CurrencyPropertyControl()
        {
            InitializeComponent();

            // Subscribed once here; without this line edits would raise no PropertyChanged
            // notification.
            fieldValue.TextChanged += new TextChangedEventHandler(fieldValue_TextChanged);
        }
        #endregion

        #region event handlers
        private void fieldValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            OnPropertyChanged("FieldValue");
        }
            #endregion

        #region properties
        public string FieldName
        {
            get { return fielName.Text; }
            set { this.fielName.Text = value; }
        }
        public string[] ContentTypes
        {
            get { return _contentTypes; }
            set { _contentTypes = value; }
        }
        /// <summary>
        /// Returns the raw text, so an empty box yields an empty string rather than null. A null
        /// assignment throws NullReferenceException at ToString, and a double such as 12.5 is
        /// stored as its ToString text in the current culture.
        /// </summary>
        public object FieldValue
        {
            get
            {
                string val = fieldValue.Text;

                return val;

            }
            set
            {
                fieldValue.Text = value.ToString();
            }
        }
        /// <summary>
        /// Reads back true only while the label is bold. Setting it also shows or collapses the
        /// required sign, but leaves requiredFieldWarning as it is.
        /// </summary>
        public bool Required
        {
            get
            {
                return this.fielName.FontWeight == FontWeights.Bold;
            }
            set
            {

                if (value)
                {
                    this.fielName.FontWeight = FontWeights.Bold;

                    this.fielReuquiredSign.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    this.fielName.FontWeight = FontWeights.Normal;

                    this.fielReuquiredSign.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }
        public int CurrencyLocaleId
        {
            get
            {
                return _currencyLocaleId;
            }
            set
            {
                _currencyLocaleId = value;
            }
        }
        #endregion
        #region Helpers
        private void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null, so nothing is raised.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        public void ShowWarning()
        {
            this.requiredFieldWarning.Visibility = System.Windows.Visibility.Visible;
        }

        public void HideWarning()
        {
            this.requiredFieldWarning.Visibility = System.Windows.Visibility.Collapsed;
        }
             
    }
}
