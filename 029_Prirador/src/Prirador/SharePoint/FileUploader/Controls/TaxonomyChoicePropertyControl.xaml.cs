/*
 * A WPF control that lets the user pick one taxonomy term for a file property. CreateView passes
 * the site, store, term set and anchor ids to an asynchronous loader, whose callback TaskComplete
 * swaps the loading text for the combo box, fills it and preselects the term parsed from
 * FieldValue. Each selection change writes the chosen term back into FieldValue, as a taxonomy
 * string or as an empty string for the "not set" entry, and raises PropertyChanged. Required is
 * read when loading completes, so it decides whether the "not set" entry appears.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.SharePoint.Taxonomy.WebServices;
using Prirador.SharePoint.FileUploader.Taxonomy;

namespace Prirador.SharePoint.FileUploader.Controls
{
    public partial class TaxonomyChoicePropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string FieldDescription
        {
            get
            {
                return this.descriptionField.Text;
            }
            set
            {
                this.descriptionField.Text = value;
            }
        }

        public TaxonomyChoicePropertyControl()
        {
            InitializeComponent();
            this.lookupComboBox.SelectionChanged += this.LookupComboBoxSelectionChanged;
            this.loadingText.Text = Prirador.SharePoint.FileUploader.Resources.Loading;
        }

        public string FieldName
        {
            get
            {
                return this.fielName.Text;
            }
            set
            {
                this.fielName.Text = value;
            }
        }

        public string[] ContentTypes {get;set;}

        public object FieldValue
        {
            get;
            set;
        }

        /// <summary>
        /// Required has no backing field; it is read back from the name's font weight, so any other
        /// code changing that weight also changes this value.
        /// </summary>
        public bool Required
        {
            get
            {
                return (this.fielName.FontWeight == FontWeights.Bold);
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

        public string SiteUrl { get; set; }
        public string SspId { get; set; }
        public string TermSetId { get; set; }
        public string AnchorId { get; set; }

        public void CreateView()
        {
            TaxonomyValueLoaderTaskInfo taskInfo = new TaxonomyValueLoaderTaskInfo();
            taskInfo.SiteUrl = this.SiteUrl;
            taskInfo.AnchorId = this.AnchorId;
            taskInfo.SspId = this.SspId;
            taskInfo.TermSetId = this.TermSetId;
            taskInfo.Language = 1033;
            taskInfo.Recursive = false;
            TaxonomyValueLoaderTask.GetTermDataAsync(taskInfo, this.TaskComplete);
        }

        private void TaskComplete(object sender, TaxonomyValueLoadedEventArgs e)
        {
            this.loadingText.Visibility = System.Windows.Visibility.Collapsed;
            this.lookupComboBox.Visibility = System.Windows.Visibility.Visible;

            var terms = e.TermTree;
            // The blank entry with an empty Id is inserted into the same list that is bound below,
            // so it appears first; the selection handler turns it into an empty FieldValue.
            if (!Required)
            {
                terms.Insert(0, new TermNode() { Id = string.Empty, DefaultLabel = Prirador.SharePoint.FileUploader.Resources.ComboBoxNotSet });
            }
            this.lookupComboBox.ItemsSource = e.TermTree;
            // Exceptions from parsing or selecting are ignored, which leaves the combo box without
            // a preselected term.
            try
            {
                TermNode val = TermNode.Parse(this.FieldValue as string);
                if (val != null)
                {
                    // WPF ignores a SelectedItem that the list does not contain, so this only
                    // takes effect if a loaded node equals the parsed one.
                    this.lookupComboBox.SelectedItem = val;
                }
                else if (!Required)
                {
                    // Index 0 is the blank entry, and moving the selection to it raises
                    // SelectionChanged, which sets FieldValue to an empty string.
                    this.lookupComboBox.SelectedIndex = 0;
                }
            }
            catch (Exception)
            {
            }
        }

        private void LookupComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no SelectedValuePath, SelectedValue is the TermNode item itself, or null when
            // nothing is selected.
            var val = (TermNode)this.lookupComboBox.SelectedValue;
            if (val == null || string.IsNullOrEmpty(val.Id))
            {
                this.FieldValue = string.Empty;
            }
            else
            {
                this.FieldValue = val.ToTaxonomyString();
            }
            // The notification is raised on every selection change, including the one caused by
            // preselection in TaskComplete.
            NotifyPropertyChanged("FieldValue");
        }

        private void NotifyPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        /// <summary>
        /// These methods only toggle the warning's visibility; deciding when a required field is
        /// empty happens outside this control.
        /// </summary>
        public void ShowWarning()
        {
            this.requiredFieldWarning.Visibility = Visibility.Visible;
        }

        public void HideWarning()
        {
            this.requiredFieldWarning.Visibility = Visibility.Collapsed;
        }
    }
}
