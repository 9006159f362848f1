namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    /// <summary>
    /// Written from its callers (the Date, Percent, Currency and duration cells of GridColumnFactory and of 056's
    /// TaskColumnFactory): shows the value through the composite format its ConverterParameter gives, such as
    /// "{0:d}", "{0:0\%}", "{0:C}" or "{0:0.## days}".
    /// </summary>
    public class Formatter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var format = parameter as string;
            if (value == null || string.IsNullOrEmpty(format))
                return value;
            return string.Format(culture, format, value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
