/*
 * A rating field control that keeps the rating as a fraction in fieldValue.Value and exposes it
 * through FieldValue as a whole-number string, five times that fraction. Required bolds the name
 * and shows the required sign, and ShowWarning and HideWarning toggle the warning element.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Prirador.SharePoint.FileUploader.Controls
{
    public partial class RaitingControl : UserControl, IPropertyControl, INotifyPropertyChanged
    {
        public string FieldDescription
        {
            get { return descriptionField.Text; }
            set
            {
                descriptionField.Text = value;
            }
        }

        public RaitingControl()
        {
            InitializeComponent();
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

        public object FieldValue
        {
            get
            {
                // The product is truncated, not rounded: a stored 0.5 gives 2.5 and is returned as
                // "2". An empty rating returns null.
                if (this.fieldValue.Value != null)
                    return ((int)(this.fieldValue.Value * 5)).ToString();
                else
                    return null;
            }
            set
            {
                if (value != null)
                {
                    int intValue;
                    // Any object is accepted through its ToString text, so "3" and the integer 3
                    // both store 0.6.
                    if (Int32.TryParse(value.ToString(), out intValue))
                    {
                        this.fieldValue.Value = (double)intValue / 5;
                    }
                    else
                    {
                        // Text that is not an integer clears the rating rather than keeping the
                        // old one.
                        this.fieldValue.Value = null;
                    }
                }
                else
                {
                    this.fieldValue.Value = null;
                }
            }
        }

        public bool Required
        {
            // Required has no field of its own and is read back from the name's font weight.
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

        void OnPropertyChanged(string propertyName)
        {
            // The null check skips raising the event when no handler is attached.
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
