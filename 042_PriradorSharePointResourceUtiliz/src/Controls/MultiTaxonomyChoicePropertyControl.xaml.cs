/*
 * Edits a multi-valued taxonomy field as a list of check boxes. The host sets the field name,
 * site, store, term set and anchor ids and FieldValue, then calls CreateView. CreateView registers
 * a load task with TermChildLoader; when the terms arrive, the callback replaces the loading text
 * with one check box per term and ticks those found in the parsed FieldValue string. Each click
 * rebuilds FieldValue from all ticked boxes and raises PropertyChanged for it.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.SharePoint.Taxonomy.WebServices;
using Prirador.SharePoint.ResourceUtilizationView.Taxonomy;
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
    public partial class MultiTaxonomyChoicePropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
    {
        public MultiTaxonomyChoicePropertyControl()
        {
            InitializeComponent();
            // The loading text stays visible until the term callback collapses it.
            loadingText.Text = TextResources.Loading;
        }

        #region IPropertyControl Members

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
            get
            {
                // The bold font weight is the only record of the required flag, so reading
                // Required reports whatever weight the name currently has.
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
        public string SiteUrl
        {
            get;
            set;
        }
        public string SspId
        {
            get;
            set;
        }

        public string TermSetId
        {
            get;
            set;
        }
        
        public string AnchorId
        {
            get;
            set;
        }

        /// <summary>
        /// The id properties must be set before this call, because they are copied into the task
        /// here.
        /// </summary>
        public void CreateView()
        {
            var task = new TaxonomyValueLoaderTaskInfo();
            task.SiteUrl = SiteUrl;
            task.AnchorId = AnchorId;
            task.SspId = SspId;
            task.TermSetId = TermSetId;
            // The language code and the non-recursive option are fixed here rather than taken from
            // properties.
            task.Language = 1033;
            task.Recursive = false;
            TermChildLoader.RegisterTask(task, delegate(object sender, TaxonomyValueLoadedEventArgs e) 
            {
                loadingText.Visibility = Visibility.Collapsed;
                // Clearing first keeps the list from doubling if the callback runs more than once.
                valueStackPanel.Children.Clear();

                var termTree = e.TermTree;
                // FieldValue is read when the terms arrive, not when CreateView runs, so a value
                // set in between is still used for the initial ticks.
                var selected = TermNode.ParseAll(this.FieldValue as string);

                foreach (var node in termTree)
                {
                    CheckBox check = new CheckBox();
                    check.Content = node;
                    if (selected.Contains(node))
                        check.IsChecked = true;
                    check.Click += new RoutedEventHandler(check_Click);
                    valueStackPanel.Children.Add(check);

                }
            });
        }

        void check_Click(object sender, RoutedEventArgs e)
        {
            SaveFieldValues();
        }

        private void SaveFieldValues()
        {
            List<TermNode> selected = new List<TermNode>();
            // The panel must hold only CheckBox children, as the callback ensures; the foreach
            // cast would throw on any other element.
            foreach (CheckBox i in valueStackPanel.Children)
            {
                // IsChecked is nullable, so an indeterminate box counts as unticked, and boxes
                // whose content is not a TermNode are ignored.
                if (i.IsChecked.HasValue && i.IsChecked.Value && i.Content is TermNode)
                {
                    selected.Add(i.Content as TermNode);
                }
            }
            // The value is rebuilt from the whole panel in panel order on every click. For
            // example, if the first of three boxes is ticked and the third is then clicked, the
            // list holds the first and third terms.
            FieldValue = TermNode.ToTaxonomyString(selected);
            RaisePropertyChanged("FieldValue");
        }
        #endregion 

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        #endregion
        
        #region IPropertyControl Members


        public void ShowWarning()
        {
            requiredFieldWarning.Visibility = System.Windows.Visibility.Visible;
        }

        public void HideWarning()
        {
            requiredFieldWarning.Visibility = System.Windows.Visibility.Collapsed;
        }

        #endregion
    }
}
