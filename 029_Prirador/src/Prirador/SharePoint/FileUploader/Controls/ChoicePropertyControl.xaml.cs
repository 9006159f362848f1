/*
 * Builds the editor for a choice field inside valueStackPanel, either a column of radio buttons or
 * a combo box depending on Format, plus an optional fill-in entry for a value outside Choices, and
 * keeps FieldValue in step with what the user picks. Callers set Choices, Format, FillInChoice and
 * FieldValue, then call CreateView. Each selection or fill-in edit writes FieldValue and raises
 * PropertyChanged for "FieldValue". FillInCustomValue_Loaded receives the fill-in text box as its
 * sender, works out whether it sits in a check box or a radio button, pre-fills it when FieldValue
 * is a custom value, and attaches the handlers that track its text.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Prirador.SharePoint.FileUploader.Controls
{
    public partial class ChoicePropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public ChoicePropertyControl()
        {
            InitializeComponent();
        }

        public string Format { get; set; }

        public bool FillInChoice { get; set; }

        #region IPropertyControl Members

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

        public string FieldDescription
        {
            get
            {
                return descriptionField.Text;
            }
            set
            {
                descriptionField.Text = value;
            }
        }

        public string[] ContentTypes { get; set; }

        public object FieldValue { get; set; }

        public bool Required
        {
            get
            {
                // Required has no backing field. The bold weight written by the setter is its only
                // record, so changing fielName's weight elsewhere also changes what Required
                // reports.
                return (fielName.FontWeight == FontWeights.Bold);
            }
            set
            {
                if (value == true)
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
            // Clearing first lets a second CreateView call rebuild the editor instead of adding a
            // duplicate set of controls.
            valueStackPanel.Children.Clear();
            // Only the exact string "RadioButtons" produces radio buttons. Any other Format,
            // including null, falls through to the combo box.
            switch (Format)
            {
                case "RadioButtons":
                    // Blank and whitespace-only choices are skipped, so they never become buttons.
                    foreach (string choice in Choices)
                    {
                        if (!string.IsNullOrWhiteSpace(choice))
                        {
                            RadioButton radioButton = new RadioButton();
                            radioButton.Content = choice;
                            // Only a button whose text equals FieldValue exactly is pre-checked;
                            // for example, FieldValue "Draft" checks a "Draft" choice but not
                            // "draft".
                            if (FieldValue is string && choice == (string)FieldValue)
                                radioButton.IsChecked = true;
                            // The handler is attached after IsChecked is set, so pre-checking a
                            // button while building does not fire radioButton_Checked or
                            // PropertyChanged.
                            radioButton.Checked += new RoutedEventHandler(radioButton_Checked);
                            valueStackPanel.Children.Add(radioButton);
                        }
                    }
                    if (FillInChoice)
                    {
                        RadioButton fillInRadioButton = new RadioButton();
                        // The fill-in button gets its content from the FillInChoiceContent style;
                        // its text box is wired up later in FillInCustomValue_Loaded, not here.
                        fillInRadioButton.Style = (Style)Resources["FillInChoiceContent"];
                        valueStackPanel.Children.Add(fillInRadioButton);
                    }
                    break;
                default:
                    ComboBox comboBox = new ComboBox();
                    comboBox.ItemsSource = Choices;
                    // The initial selection is set before SelectionChanged is hooked, so building
                    // the view does not raise PropertyChanged.
                    comboBox.SelectedValue = FieldValue;
                    comboBox.SelectionChanged += new SelectionChangedEventHandler(comboBox_SelectionChanged);
                    // The combo box is added first; fillInCheckBox_Click reads it back as
                    // Children[0], so nothing may be inserted before it.
                    valueStackPanel.Children.Add(comboBox);
                    if (FillInChoice)
                    {
                        CheckBox fillInCheckBox = new CheckBox();
                        fillInCheckBox.Style = (Style)Resources["FillInChoiceContent"];
                        valueStackPanel.Children.Add(fillInCheckBox);
                    }
                    break;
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
        #endregion

        protected void FillInCustomValue_Loaded(object sender, RoutedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            // The kind of parent tells which layout built the text box: a check box means the
            // combo-box layout, a radio button means the radio layout.
            CheckBox checkBox = VisualTreeHelpers.FindParentOfType<CheckBox>(textBox);
            if (checkBox != null)
            {
                if (IsCustomValue())
                {
                    checkBox.IsChecked = true;
                    textBox.Text = (string)FieldValue;
                }
                checkBox.Click += new RoutedEventHandler(fillInCheckBox_Click);
                textBox.TextChanged += new TextChangedEventHandler(fillInCheckBoxText_TextChanged);
            }
            else
            {
                RadioButton radioButton = VisualTreeHelpers.FindParentOfType<RadioButton>(textBox);
                if (radioButton != null)
                {
                    if (IsCustomValue())
                    {
                        radioButton.IsChecked = true;
                        textBox.Text = (string)FieldValue;
                    }
                    radioButton.Checked += new RoutedEventHandler(fillInRadioButton_Checked);
                    textBox.TextChanged += new TextChangedEventHandler(fillInRadioButtonText_TextChanged);
                }
            }
            textBox.EnableTabHandling();
        }

        bool IsCustomValue()
        {
            // Returns true only when FieldValue is a non-empty string that matches no entry in
            // Choices. A null Choices counts as empty, so with Choices {"A","B"}, "Other" gives
            // true and "A" gives false.
            if (!(FieldValue is string) || string.IsNullOrEmpty((string)FieldValue))
                return false;
            foreach (string choice in Choices ?? new string[0])
            {
                if (choice == (string)FieldValue)
                    return false;
            }
            return true;
        }

        void fillInCheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            TextBox textBox = VisualTreeHelpers.FindFirstDescendant<TextBox>(checkBox, false);
            // A null IsChecked counts as unchecked. Unchecking the box puts FieldValue back to the
            // combo box's current selection, so the typed text no longer applies.
            if (checkBox.IsChecked.HasValue && checkBox.IsChecked.Value)
                FieldValue = textBox.Text;
            else
                FieldValue = ((ComboBox)valueStackPanel.Children[0]).SelectedValue;
            OnPropertyChanged("FieldValue");
        }

        void fillInCheckBoxText_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            CheckBox checkBox = VisualTreeHelpers.FindParentOfType<CheckBox>(textBox);
            // Text typed while the box is unchecked is kept in the box but does not replace the
            // combo box's value.
            if (checkBox.IsChecked.HasValue && checkBox.IsChecked.Value)
            {
                FieldValue = textBox.Text;
                OnPropertyChanged("FieldValue");
            }
        }

        void fillInRadioButtonText_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            RadioButton radioButton = VisualTreeHelpers.FindParentOfType<RadioButton>(textBox);
            if (radioButton.IsChecked.HasValue && radioButton.IsChecked.Value)
            {
                FieldValue = textBox.Text;
                OnPropertyChanged("FieldValue");
            }
        }

        void fillInRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            TextBox textBox = VisualTreeHelpers.FindFirstDescendant<TextBox>((RadioButton)sender, false);
            // Selecting the fill-in option immediately adopts the current text, even when it is
            // empty.
            FieldValue = textBox.Text;
            OnPropertyChanged("FieldValue");
        }

        void radioButton_Checked(object sender, RoutedEventArgs e)
        {
            // The cast holds because every choice button created in CreateView gets a string as
            // its content.
            FieldValue = (string)((RadioButton)sender).Content;
            OnPropertyChanged("FieldValue");
        }

        void comboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FieldValue = ((ComboBox)sender).SelectedValue;
            OnPropertyChanged("FieldValue");
        }

        void OnPropertyChanged(string propertyName)
        {
            // The check skips raising the event when no handler is subscribed.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
