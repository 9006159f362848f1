/*
 * Lets code that goes through TypeDescriptor turn a DataSourceConfig into a string and back, using
 * the class's own JSON Serialize and Deserialize. DataSourceConfig names this converter in its
 * TypeConverter attribute.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.Win32;

namespace Prirador.ResourceUtilization
{
    public class DataSourceConfigConverter : TypeConverter
    {
        public override bool
           CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // Strings are the only extra source type accepted; every other type falls back to the
            // base rules.
            if (sourceType == typeof(string))
            {
                return true;
            }
            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context,
           System.Globalization.CultureInfo culture, object value)
        { 
            if (value is string)
            {
                return DataSourceConfig.Deserialize((string)value);
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            // Both conditions must hold. A string target with any other value type, or any
            // non-string target, goes to the base converter.
            if (destinationType == typeof(string) && value is DataSourceConfig)
            {
                DataSourceConfig config = (DataSourceConfig)value;
                return config.Serialize();
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    } 
}
