/*
 * Lets chart data-source settings be turned into JSON text and back through the TypeConverter
 * mechanism. A generic converter does the work with JavaScriptSerializer. Three empty subclasses
 * fix its type argument to DataSourceConfig, ClientDataSourceConfig and a list of
 * ClientDataSourceSetting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.Chart
{
    /// <summary>
    /// Converts between string and T through the JSON form (as 011's DataSourceConfigConverter does);
    /// other types fall to the base TypeConverter.
    /// </summary>
    public class JsonTypeConverter<T> : TypeConverter where T : class
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // Any string is deserialized as T; malformed JSON makes the serializer throw rather
            // than fall back to the base converter.
            return value is string ? new JavaScriptSerializer().Deserialize<T>((string)value) : base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Only a T going to string is serialized; null, another value type or another target
            // goes to the base class. A ClientDSSConverter value serializes as a JSON array of
            // objects.
            return destinationType == typeof(string) && value is T ? new JavaScriptSerializer().Serialize(value) : base.ConvertTo(context, culture, value, destinationType);
        }
    }

    public class DataSourceConfigConverter : JsonTypeConverter<DataSourceConfig> { }

    public class ClientDSConfigConverter : JsonTypeConverter<ClientDataSourceConfig> { }

    public class ClientDSSConverter : JsonTypeConverter<List<ClientDataSourceSetting>> { }
}
