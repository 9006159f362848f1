/*
 * Shows one checkbox per term from an asynchronous taxonomy lookup and keeps FieldValue as a
 * taxonomy string of the checked terms. SiteUrl, SspId, TermSetId and AnchorId must be set before
 * CreateView, which copies them into the loader request. The callback swaps the loading text for
 * checkboxes and pre-checks the terms already in FieldValue. Each user click rebuilds FieldValue
 * from all checkboxes and raises PropertyChanged. Required, ShowWarning and HideWarning only
 * change how the name and warning elements look.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.SharePoint.Taxonomy.WebServices;
using Prirador.SharePoint.FileUploader.Taxonomy;

namespace Prirador.SharePoint.FileUploader.Controls
{
    public partial class MultiTaxonomyChoicePropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
    {
        public string FieldDescription
        {
            get { return descriptionField.Text; }
            set
            {
                descriptionField.Text = value;
            }
        }

        public MultiTaxonomyChoicePropertyControl()
        {
            InitializeComponent();
            // The loading text stays visible until the term callback collapses it.
            this.loadingText.Text = FileUploader.Resources.Loading;
        }
        

        public string FieldName
        {
            get { return fielName.Text; }
            set
            {
                fielName.Text = value;
            }
        }

        public string[] ContentTypes { get; set; }

        public object FieldValue { get; set; }

        public bool Required
        {
            // No separate flag is kept: Required reads back the bold weight that its setter
            // applies to the name.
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

        public string SiteUrl {get;set;}
        public string SspId {get;set;}
        public string TermSetId { get; set; }
        public string AnchorId { get; set; }
        
        public void CreateView()
        {
            // The request reads the four identifiers at call time, so later changes to them need
            // another CreateView call. The language code is fixed at 1033 and only the
            // non-recursive term list is requested.
            TaxonomyValueLoaderTaskInfo taxonomyValueLoaderTaskInfo = new TaxonomyValueLoaderTaskInfo();
            taxonomyValueLoaderTaskInfo.SiteUrl = this.SiteUrl;
            taxonomyValueLoaderTaskInfo.AnchorId = this.AnchorId;
            taxonomyValueLoaderTaskInfo.SspId = this.SspId;
            taxonomyValueLoaderTaskInfo.TermSetId = this.TermSetId;
            taxonomyValueLoaderTaskInfo.Language = 1033;
            taxonomyValueLoaderTaskInfo.Recursive = false;

            TaxonomyValueLoaderTask.GetTermDataAsync(taxonomyValueLoaderTaskInfo, this.TaxonomyValueLoadedEventHandler);
        }

        private void TaxonomyValueLoadedEventHandler(object sender, TaxonomyValueLoadedEventArgs e)
        {
            this.loadingText.Visibility = Visibility.Collapsed;
            // Clearing first means a second load replaces the checkboxes instead of adding a
            // duplicate set.
            this.valueStackPanel.Children.Clear();
            var termTree = e.TermTree;
            // Only a string FieldValue is parsed; any other object reaches ParseAll as null.
            var currentTerms = TermNode.ParseAll(this.FieldValue as string);

            foreach (var item in termTree)
            {
                CheckBox itemCheckBox = new CheckBox();
                itemCheckBox.Content = item;
                if (currentTerms.Contains(item))
                {
                    itemCheckBox.IsChecked = true;
                }
                // Click is raised by user interaction, not by the IsChecked assignment above, so
                // pre-checking neither rewrites FieldValue nor raises PropertyChanged.
                itemCheckBox.Click += new RoutedEventHandler(itemCheckBox_Click);
                this.valueStackPanel.Children.Add(itemCheckBox);
            }
        }

        void itemCheckBox_Click(object sender, RoutedEventArgs e)
        {
            UpdateFieldValue();
        }

        private void UpdateFieldValue()
        {
            List<TermNode> terms = new List<TermNode>();
            foreach (CheckBox checkbox in this.valueStackPanel.Children)
            {
                // A checked term whose AllowForSelection is false is left out of the value, so it
                // can appear ticked without being stored.
                if (checkbox.IsChecked == true && checkbox.Content is TermNode &&
                    (checkbox.Content as TermNode).AllowForSelection)
                {
                    terms.Add(checkbox.Content as TermNode);
                }
            }
            // Rebuilds the whole value from every checkbox on each click, so order follows the
            // term tree rather than the order of clicks.
            this.FieldValue = TermNode.ToTaxonomyString(terms);
            OnPropertyChanged("FieldValue");
        }

        private void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null and nothing is raised.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;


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
