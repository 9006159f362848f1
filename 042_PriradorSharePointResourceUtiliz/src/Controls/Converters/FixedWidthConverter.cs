/*
 * Maps any bound width to the same constant, one way only.
 */
using System;
using System.Windows.Data;



namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    /// <summary>
    /// Returns a fixed size for the bound value.
    /// </summary>
    internal class FixedWidthConverter : IValueConverter
    { 
        /// <summary>
        /// Every Convert call returns this value, whatever width is bound.
        /// </summary>
        public const double FixedWidth = 11.0; 


        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double width = (double)value;
            return FixedWidth;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

}
