/*
 * Edits a single-value lookup field through a combo box whose items are loaded asynchronously.
 * CreateView sends ResourceInfoLoader a key built from the site, web, list and display field, and
 * GetResourcesInfoCompleted fills the combo box and selects the item matching the current
 * FieldValue. Each user selection then writes the chosen item's SharePoint value back into
 * FieldValue and raises PropertyChanged, so SiteUrl, WebId, ListId, ShowField and FieldValue
 * should be set before CreateView is called.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Prirador.SharePoint.GanttView.Service;
using Prirador.WebPartLib;
namespace Prirador.SharePoint.GanttView.Controls
{
    public partial class LookupPropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
    {
        public LookupPropertyControl()
        {
            InitializeComponent();
            // Wired once here, so it also fires when GetResourcesInfoCompleted selects an item in
            // code.
            lookupComboBox.SelectionChanged += LookupComboBoxSelectionChanged;
            loadingText.Text = TextResources.Loading;
        }
        #region Implement IPropertyControl
        public string FieldName
        {
            get { return fielName.Text; }
            set { fielName.Text = value; }
        }
        public string[] ContentTypes
        {
            get;
            set;
        }
        public object FieldValue
        {
            get;
            set;
        }
        public bool Required
        {
            // No separate flag is kept: the bold font weight of the name label is the stored
            // required state, so changing that label's weight anywhere else also changes Required.
            get { return fielName.FontWeight == FontWeights.Bold; }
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
        public string ListId
        {
            get;
            set;
        }
        public string WebId { get; set; }
        public string ShowField { get; set; }
        public string SiteUrl { get; set; }
        public void CreateView()
        {
            var param = new ResourceKey()
            {
                KeyPartOne = this.SiteUrl,
                KeyPartTwo = this.WebId,
                KeyPartThree = this.ListId,
                KeyPartFour = this.ShowField
            };
            // The result arrives in GetResourcesInfoCompleted, and the loading text stays visible
            // until then.
            ResourceInfoLoader.Subscribe(param, GetResourcesInfoCompleted);
        }
        private void GetResourcesInfoCompleted(object sender, LoadCompletedEventArgs e)
        {
            loadingText.Visibility = Visibility.Collapsed;
            lookupComboBox.Visibility = Visibility.Visible;
            ResourceInfoCollection rl = e.Resources;
            // An optional field gets a placeholder with ID -1 at the top so the user can clear the
            // value; LookupComboBoxSelectionChanged turns that ID into an empty string.
            if (!Required)
            {
                rl.Insert(0, new ResourceInfo { ID = -1, Name = TextResources.NotSetValue });
            }
            this.lookupComboBox.ItemsSource = rl;
            try
            {
                ResourceInfo resourceInfo;
                var stringValue = FieldValue as string;
                if (ResourceInfo.TryParse(stringValue, out resourceInfo))
                {
                    lookupComboBox.SelectedItem = resourceInfo;
                }
                else
                {
                    // When FieldValue cannot be parsed, the first item is chosen. For an optional
                    // field that is the placeholder, so the selection handler sets FieldValue to
                    // an empty string; for a required field the first real item's value is
                    // written.
                    lookupComboBox.SelectedIndex = 0;
                }
            }
            catch (Exception)
            {
            }
        }
        private void LookupComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var resouce = (ResourceInfo)lookupComboBox.SelectedValue;
            // A cleared selection gives null, e.g. while ItemsSource is replaced; the value is
            // kept, and GetResourcesInfoCompleted selects it again.
            if (resouce == null)
            {
                return;
            }
            if (resouce.ID == -1)
            {
                FieldValue = string.Empty;
            }
            else
            {
                FieldValue = resouce.SharePointValue;
            }
            OnPropertyChanged("FieldValue");
        }
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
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
