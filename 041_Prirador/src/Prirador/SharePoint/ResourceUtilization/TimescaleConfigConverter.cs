/*
 * TypeConverter that lets component-model code convert a TimescaleConfig to and from a string by
 * calling TimescaleConfig.Deserialize and Serialize; all other conversions go to the base
 * TypeConverter.
 */
using System;
using System.ComponentModel;

namespace Prirador.SharePoint.ResourceUtilization
{
    public class TimescaleConfigConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
            {
                return true;
            }

            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value is string)
            {
                // Any string, empty included, is passed to Deserialize, so how bad or empty text
                // is handled depends on that method.
                return TimescaleConfig.Deserialize((string)value) as object;
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            // A null value is not a TimescaleConfig and falls through to the base class, which for
            // a string destination returns an empty string.
            if (destinationType == typeof(string) && value is TimescaleConfig)
            {
                var o = value as TimescaleConfig;
                return o.Serialize() as object;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
