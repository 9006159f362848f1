/*
 * Lets the component model convert a DataSourceConfig to and from a string by calling
 * DataSourceConfig.Deserialize and Serialize. Any other source or destination type is handed to
 * the base TypeConverter, which decides whether it can convert it.
 */
using System;
using System.ComponentModel;
using System.Globalization;
namespace Prirador.SharePoint.ResourceUtilization
{
    public class DataSourceConfigConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
            {
                return true;
            }
            return base.CanConvertFrom(context, sourceType);
        }
        public override object ConvertFrom(
            ITypeDescriptorContext context,
            CultureInfo culture,
            object value)
        {
            // Strings go straight to Deserialize without using the culture; every other value goes
            // to the base converter.
            return value is string ? DataSourceConfig.Deserialize((string)value) : base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(
            ITypeDescriptorContext context,
            CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is DataSourceConfig)
            {
                DataSourceConfig scoreboardData = value as DataSourceConfig;
                return scoreboardData.Serialize();
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
