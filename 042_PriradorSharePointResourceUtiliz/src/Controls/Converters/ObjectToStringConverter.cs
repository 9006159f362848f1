/*
 * One-way binding converter that shows any bound value as its ToString text. Converting back is
 * not supported.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    public class ObjectToStringConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Null is not handled here, so calling ToString on it throws a NullReferenceException.
            return value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
