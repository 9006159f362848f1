/*
 * Lets the user pick one entry from a list of resources that loads asynchronously, and keeps the
 * chosen entry's SharePointValue as FieldValue. CreateView starts the load through
 * ResourceInfoLoader. Its callback swaps the loading text for the combo box, fills the box and
 * selects the entry parsed from the current FieldValue. Selection changes then write back into
 * FieldValue, so FieldValue and Required must be set before that callback runs to take effect.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls
{
    public partial class UserPropertyControl : UserControl, IPropertyControl
    {
        public UserPropertyControl()
        {
            InitializeComponent();
            // The handler is attached before any items exist, so it also sees the selection
            // changes caused by CreateView's callback.
            lookupComboBox.SelectionChanged += new SelectionChangedEventHandler(lookupComboBox_SelectionChanged);
            loadingText.Text = TextResources.Loading;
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

        string[] contentTypes;

        public string[] ContentTypes
        {
            get { return contentTypes; }
            set { contentTypes = value; }
        }

        /// <summary>
        /// Holds one of three things: the selected entry's SharePointValue, an empty string for the
        /// not-set entry, or whatever a caller assigned before loading.
        /// </summary>
        object fieldValue;

        public object FieldValue
        {
            get
            {
                return fieldValue;
            }

            set
            {
                fieldValue = value;
            }
        }


        public bool Required
        {
            get
            {
                // Here Required only sets the label's weight and shows no required sign.
                // CreateView's callback reads it to decide whether a not-set entry is offered.
                return fielName.FontWeight == FontWeights.Bold;
            }
            set
            {
                if (value)
                {
                    fielName.FontWeight = FontWeights.Bold;
                }
                else
                {
                    fielName.FontWeight = FontWeights.Normal;
                }
            }
        }


        private string _UserSelectionMode;
        /// <summary>
        /// CreateView only compares this with "PeopleOnly".
        /// </summary>
        public string UserSelectionMode
        {
            get { return _UserSelectionMode; }
            set { _UserSelectionMode = value; }
        }

        private string _siteUrl;
        public string SiteUrl
        {
            get { return _siteUrl; }
            set { _siteUrl = value; }
        }

        private string _sharePointGroup;
        public string SharePointGroup
        {
            get { return _sharePointGroup; }
            set { _sharePointGroup = value; }
        }

        public void CreateView()
        {
            // The second argument is false only when UserSelectionMode is exactly "PeopleOnly";
            // null or any other text gives true.
            ResourceInfoLoader.RequestResources(
                SiteUrl,
                UserSelectionMode != "PeopleOnly" ? true : false,
                SharePointGroup,
                new EventHandler<LoadCompletedEventArgs>((sender, e) =>
                {
                    loadingText.Visibility = Visibility.Collapsed;
                    lookupComboBox.Visibility = Visibility.Visible;


                    ResourceInfoCollection resourceInfoCollection = e.Resources;
                    if (!Required)
                    {
                        // Optional fields get a leading entry with ID -1 and the not-set text,
                        // which the selection handler turns into an empty FieldValue.
                        resourceInfoCollection.Insert(0, new ResourceInfo {ID = -1, Name = TextResources.NotSetValue});
                    }

                    lookupComboBox.ItemsSource = resourceInfoCollection;
                    // Any exception while parsing or selecting is swallowed, leaving the list
                    // shown with whatever selection it has.
                    try
                    {
                        ResourceInfo lookupFieldValue;
                        // The "as string" cast passes null for a FieldValue that is not a string.
                        if (ResourceInfo.TryParse(FieldValue as string, out lookupFieldValue))
                        {
                            lookupComboBox.SelectedItem = lookupFieldValue;
                        }
                        else
                        {
                            // When no value parses, index 0 is selected. For an optional field
                            // that is the not-set entry, which clears FieldValue. For a required
                            // field it is the first loaded resource, which then becomes the value.
                            lookupComboBox.SelectedIndex = 0;
                        }
                    }
                    catch (Exception)
                    {
                    }
                })
                );
        }


        void lookupComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection gives null, e.g. while the item source is replaced; the value is
            // kept, and CreateView's callback selects it again.
            ResourceInfo resourceInfo = (ResourceInfo)lookupComboBox.SelectedValue;

            if (resourceInfo == null)
            {
                return;
            }

            // ID -1 marks only the inserted not-set entry.
            if (resourceInfo.ID == -1)
            {
                FieldValue = string.Empty;
                return;
            }

            // Any other entry stores its SharePointValue, which the next CreateView call parses
            // back with ResourceInfo.TryParse to reselect it.
            FieldValue = resourceInfo.SharePointValue;
        }

        #region IPropertyControl Members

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
