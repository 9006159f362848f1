/*
 * Edits a multi-choice field as a stack of check boxes, one per choice, plus an optional fill-in
 * box that holds a free-text value. The value is a string of choices joined and wrapped by the
 * ";#" separator, which SelectedChoices splits so that CreateView can check the matching boxes.
 * Every click on a box, and every edit of the fill-in text, rebuilds the whole value from the
 * checked boxes in panel order and raises PropertyChanged. Choices and FillInChoice must be set
 * before CreateView.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using Prirador.WebPartLib;
namespace Prirador.SharePoint.GanttView.Controls
{
    /// <summary>
    /// Kiểm soát giá trị nhiều Choice
    /// 
    /// Do nó ko cho phép lựa chọn Fill more value nên phải tạo 1 textbox giành riêng cho Filling
    /// trong những trường hợp ta muốn Check vào Textbox thì sự kiện của checkboxlist sẽ ko hiểu
    /// để làm điều này ta phải thêm vào phần sự kiện loaded cho textbox.
    /// Và kiểm tra giá trị trong list các checkbox rỗi nhất
    /// </summary>
    public partial class MultiChoicePropertyControl : UserControl, IPropertyControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Goes between values and around the whole value; for example, Red and Blue are stored as
        /// ";#Red;#Blue;#".
        /// </summary>
        public const string MultiSeparator = ";#";
        public MultiChoicePropertyControl()
        {
            InitializeComponent();
        }
        public string[] Choices
        {
            get;
            set;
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
        public void CreateView()
        {
            valueStackPanel.Children.Clear();
            var selectedChoices = SelectedChoices;
            foreach (var item in Choices)
            {
                // Blank or whitespace-only choices get no check box.
                if (string.IsNullOrWhiteSpace(item)) continue;
                var cb = new CheckBox { Content = item };
                if (selectedChoices.Contains(item))
                {
                    cb.IsChecked = true;
                }
                // The same handler serves every box, because it rebuilds the value from all boxes
                // rather than from the one that was clicked.
                cb.Click += ChoiceMultiSelectionClick;
                valueStackPanel.Children.Add(cb);
            }
            if (FillInChoice)
            {
                // This box's content comes from the FillInChoiceContent style and is not a string,
                // which is how ChoiceMultiSelectionClick tells it apart from the other boxes and
                // reads its text box instead.
                var cb = new CheckBox { Style = (Style)Resources["FillInChoiceContent"] };
                valueStackPanel.Children.Add(cb);
            }
        }
        /// <summary>
        /// Runs when the fill-in text box loads, because its check box is built from a style and
        /// cannot be wired in CreateView. Values in FieldValue that match no choice are the custom
        /// ones. With Choices {Red, Green} and the value ";#Red;#Other;#", "Other" is left over, so
        /// the fill-in box is checked and shows it; only the first leftover value is shown.
        /// </summary>
        protected void FillInCustomValue_Loaded(object sender, RoutedEventArgs e)
        {
            var txt = (TextBox)sender;
            var originalSourceCb = txt.FindParentElement<CheckBox>();
            var fillValues = new List<string>(SelectedChoices);
            foreach (var item in Choices)
            {
                if (fillValues.Contains(item))
                {
                    fillValues.Remove(item);
                }
            }
            if (fillValues.Count > 0)
            {
                originalSourceCb.IsChecked = true;
                txt.Text = fillValues[0];
            }
            originalSourceCb.Click += ChoiceMultiSelectionClick;
            txt.TextChanged += FillInCustomValueTextChanged;
            txt.UpdateTarget();
        }
        private void FillInCustomValueTextChanged(object sender, TextChangedEventArgs e)
        {
            //Nếu thay đổi giá trị trong box value
            //Thì sự kiện của checkbox sẽ ko hiểu
            ChoiceMultiSelectionClick(sender, e);
        }
        private string[] SelectedChoices
        {
            get
            {
                if (FieldValue is string)
                {
                    // Empty entries are removed, so the leading and trailing separators add
                    // nothing: ";#Red;#Blue;#" gives {Red, Blue}. A null or non-string value gives
                    // no choices.
                    return ((string)FieldValue).Split(new[] { MultiSeparator }, StringSplitOptions.RemoveEmptyEntries);
                }
                return new string[0];
            }
        }
        private void ChoiceMultiSelectionClick(object sender, RoutedEventArgs e)
        {
            var chooisesChecked = new List<string>();
            // Every child is a CheckBox because CreateView adds nothing else; a child of any other
            // type would make this cast throw.
            foreach (CheckBox item in valueStackPanel.Children)
            {
                // A box that is indeterminate (null) or unchecked adds nothing.
                if (item.IsChecked == null) continue;
                if (!(bool)item.IsChecked) continue;
                if (item.Content is string)
                {
                    var itemValue = (string)item.Content;
                    chooisesChecked.Add(itemValue);
                }
                else
                {
                    var fillInValue = VisualTreeHelpers.FindFirstDescendant<TextBox>(item, false);
                    chooisesChecked.Add(fillInValue.Text);
                }
            }
            SelectedChoice(chooisesChecked.ToArray());
        }
        private void SelectedChoice(string[] values)
        {
            var spValue = string.Join(MultiSeparator, values);
            // When nothing is checked, an empty string is stored instead of bare separators;
            // otherwise {Red, Blue} becomes "Red;#Blue" and then ";#Red;#Blue;#".
            if (spValue.Length > 0)
            {
                spValue = MultiSeparator + spValue + MultiSeparator;
            }
            FieldValue = spValue;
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
        public bool FillInChoice { get; set; }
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
