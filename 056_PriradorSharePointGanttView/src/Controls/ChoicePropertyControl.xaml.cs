/*
 * Editor for a choice field that builds its inputs at run time from Choices and Format: radio
 * buttons or a combo box, plus an optional fill-in entry styled by the "FillInChoiceContent"
 * resource. Format, Choices, FieldValue and FillInChoice must be set before CreateView, which
 * rebuilds the panel. When the fill-in TextBox loads, its handler decides whether the current
 * value is a custom one and wires the text and selection events. Every user change writes
 * FieldValue and raises PropertyChanged("FieldValue").
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Prirador.SharePoint.GanttView.Controls
{
    public partial class ChoicePropertyControl : UserControl, IPropertyControl, System.ComponentModel.INotifyPropertyChanged
    {
        public ChoicePropertyControl()
        {
            InitializeComponent();
        }
#region IPropertyControl Members

        public string Format { get; set; }
        public string[] Choices { get; set; }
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
        public string[] ContentTypes { get; set; }
        /// <summary>
        /// Plain storage: assigning it directly raises no notification and updates no input until
        /// CreateView runs again.
        /// </summary>
        public object FieldValue{get;set;} 
        public bool Required
        {
            get { return fielName.FontWeight.Equals(FontWeights.Bold); }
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

        public void CreateView()
        {
            // Clearing first lets CreateView be called again without stacking duplicate inputs.
            valueStackPanel.Children.Clear();
            // Any Format other than "RadioButtons", including null, produces the dropdown.
            switch (Format)
            {
                case "RadioButtons":
                    // Choices must be non-null here, because foreach over null throws; blank or
                    // whitespace entries get no button.
                    foreach (string choice in Choices)
                    {
                        if (!String.IsNullOrWhiteSpace(choice))
                        {
                            RadioButton rb = new RadioButton();
                            rb.Content = choice;
                            // A preset value is matched by exact, case-sensitive string equality.
                            if (FieldValue is string && choice == (string)FieldValue)
                            {
                                rb.IsChecked = true;
                            }
                            rb.Checked += new RoutedEventHandler(rb_Checked);
                            valueStackPanel.Children.Add(rb);
                        }
                    }
                    // The fill-in button is added last to the same panel, so WPF groups it with
                    // the choice buttons and checking it unchecks them.
                    if (FillInChoice)
                    {
                        RadioButton custom = new RadioButton();
                        custom.Style = (Style)Resources["FillInChoiceContent"];
                        valueStackPanel.Children.Add(custom);
                    }
                    break;
                case "Dropdown":
                default:
                    ComboBox valueCombo = new ComboBox();
                    // The combo lists the whole Choices array, blank entries included; a
                    // FieldValue not in the list leaves nothing selected.
                    valueCombo.ItemsSource = Choices;
                    valueCombo.SelectedValue = FieldValue;
                    valueCombo.SelectionChanged += new SelectionChangedEventHandler(valueCombo_SelectionChanged);
                    valueStackPanel.Children.Add(valueCombo);
                    // The combo must stay the first child, because customChoice_Click reads
                    // Children[0] when the fill-in box is unchecked.
                    if (FillInChoice)
                    {
                        CheckBox custom = new CheckBox();
                        custom.Style = (Style)Resources["FillInChoiceContent"];
                        valueStackPanel.Children.Add(custom);
                    }
                    break;
            }
        }

        /// <summary>
        /// Finds whether the fill-in TextBox sits in the dropdown's CheckBox or in a RadioButton. A
        /// non-empty string value that matches no choice counts as custom, so that entry is
        /// selected and the text box is filled with it.
        /// </summary>
        protected void FillInCustomValue_Loaded(object sender, RoutedEventArgs e)
        {
            TextBox fillInCustomValue = (TextBox)sender;

            CheckBox customChoice = fillInCustomValue.FindAncestorElement<CheckBox>();
            if (customChoice != null)
            {
                if (FieldValue is string && !string.IsNullOrEmpty((string)FieldValue))
                {
                    bool isCustom = true;
                    foreach (string choice in Choices ?? new string[0])
                    {
                        if (choice == (string)FieldValue)
                        {
                            isCustom = false;
                            break;
                        }
                    }
                    if (isCustom)
                    {
                        customChoice.IsChecked = true;
                        fillInCustomValue.Text = (string)FieldValue;
                    }
                }
                // Handlers are attached only after the initial Text is set, so filling the box
                // above raises no change notification.
                customChoice.Click += new RoutedEventHandler(customChoice_Click);
                fillInCustomValue.TextChanged += new TextChangedEventHandler(customValue_TextChanged);
            }
            else
            {
                RadioButton customRB = fillInCustomValue.FindAncestorElement<RadioButton>();
                if (customRB != null)
                {
                    if (FieldValue is string && !string.IsNullOrEmpty((string)FieldValue))
                    {
                        bool isCustom = true;
                        foreach (string choice in Choices)
                        {
                            if (choice == (string)FieldValue)
                            {
                                isCustom = false;
                                break;
                            }
                        }
                        if (isCustom)
                        {
                            customRB.IsChecked = true;
                            fillInCustomValue.Text = (string)FieldValue;
                        }
                    }
                    // IsChecked is set before this subscription, so restoring a custom value does
                    // not fire customRB_Checked.
                    customRB.Checked += new RoutedEventHandler(customRB_Checked);
                    fillInCustomValue.TextChanged += new TextChangedEventHandler(customRBValue_TextChanged);
                }
            }
            fillInCustomValue.EnableKeyDown();
        }

        void customChoice_Click(object sender, RoutedEventArgs e)
        {
            CheckBox customChoice = (CheckBox)sender;
            TextBox customValue = VisualTreeHelpers.FindFirstDescendant<TextBox>(customChoice, false);
            // Checking adopts the typed text; unchecking falls back to the combo's current
            // selection, which may be null.
            if (customChoice.IsChecked == true)
            {
                FieldValue = customValue.Text;
                OnPropertyChanged("FieldValue");
            }
            else
            {
                FieldValue = ((ComboBox)(valueStackPanel.Children[0])).SelectedValue;
                OnPropertyChanged("FieldValue");
            }
        }

        void customValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox customValue = (TextBox)sender;
            CheckBox customChoice = customValue.FindAncestorElement<CheckBox>();
            // Typing only updates FieldValue while the fill-in box is checked.
            if (customChoice.IsChecked == true)
            {
                FieldValue = customValue.Text;
                OnPropertyChanged("FieldValue");
            }
        }
        void customRBValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox customValue = (TextBox)sender;
            RadioButton customRB = customValue.FindAncestorElement<RadioButton>();
            if (customRB.IsChecked == true)
            {
                FieldValue = customValue.Text;
                OnPropertyChanged("FieldValue");
            }
        }

        void customRB_Checked(object sender, RoutedEventArgs e)
        {
            // Selecting the custom button adopts whatever text is already typed, even an empty
            // string.
            TextBox customValue = VisualTreeHelpers.FindFirstDescendant<TextBox>((RadioButton)sender, false);
            FieldValue = customValue.Text;
            OnPropertyChanged("FieldValue");
        }

        void rb_Checked(object sender, RoutedEventArgs e)
        {
            // Predefined buttons carry their choice string as Content, so it is copied straight
            // into FieldValue.
            FieldValue = (string)((RadioButton)sender).Content;
            OnPropertyChanged("FieldValue");
        }

        void valueCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo overwrites FieldValue on every selection change, even while the fill-in
            // box is checked, and writes null when the selection is cleared.
            FieldValue = ((ComboBox)sender).SelectedValue;
            OnPropertyChanged("FieldValue");
        }
        #endregion

        #region INotifyPropertyChanged Members
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The event fires only when there are subscribers.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        /// <summary>
        /// Read only by CreateView, so changing it later takes effect only after the view is
        /// rebuilt.
        /// </summary>
        private bool _fillInChoice = false;
        public bool FillInChoice
        {
            get { return _fillInChoice; }
            set { _fillInChoice = value; }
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
