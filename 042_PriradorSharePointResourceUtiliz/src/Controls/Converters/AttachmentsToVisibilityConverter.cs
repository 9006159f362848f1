/*
 * Turns an attachment count into a visibility: a nonzero int shows the element and zero hides it.
 * The conversion is one-way, so ConvertBack throws.
 */
namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;

    public class AttachmentsToVisibilityConverter : IValueConverter
    {
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is int)
            {
                int attachmentsCount = (int)value;
                return attachmentsCount == 0 ? Visibility.Collapsed : Visibility.Visible;
            }

            // Any value that is not a boxed int, null included, also collapses the element.
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
