/*
 * Converts between booleans and Visibility for XAML bindings: true maps to Visible and false to
 * Collapsed. The mapping is inverted when the protected Reverse property is set or the converter
 * parameter is the string "Reverse".
 */
namespace Prirador.SharePoint.FileUploader {
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Data;
    using Prirador.SharePoint.FileUploader.Bdc;

    #region BoolToVisibilityConverter

    public class BoolToVisibilityConverter : IValueConverter {

        public BoolToVisibilityConverter() {
            this.Reverse = false;
        }

        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture) {

            // Passing "Reverse" inverts the result for this conversion only.
            bool reverse = this.Reverse || (parameter is string && ((string)parameter) == "Reverse");

            // A value that isn't a bool makes this cast throw.
            bool boolValue = (bool)value;

            if (!reverse) {
                return boolValue ? Visibility.Visible : Visibility.Collapsed;
            } else {
                return boolValue ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            var visibilityValue = (Visibility)value;
            bool reverse = this.Reverse || (parameter is string && ((string)parameter) == "Reverse");

            if (!reverse) {
                // Only Visible converts back to true, so both Collapsed and any other value give
                // false.
                return visibilityValue == Visibility.Visible;
            } else {
                return visibilityValue != Visibility.Visible;
            }
        }

        protected bool Reverse { get; set; }

    }
    #endregion
}
