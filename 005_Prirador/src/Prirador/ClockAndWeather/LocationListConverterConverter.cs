/*
 * Lets code that works through TypeConverter turn the location list into a string and back. Only
 * string input is deserialized, and only a List<ClockAndWeatherItem> is serialized to a string.
 * Every other combination goes to the base TypeConverter, which raises NotSupportedException for
 * conversions it cannot perform.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Web.Script.Serialization;

namespace Prirador.ClockAndWeather
{
    /// <summary>
    /// Converts a list of <see cref="ClockAndWeatherItem"/> to and from a JSON string.
    /// </summary>
    public class LocationListConverterConverter : TypeConverter
    {
        private static string SerializiLocations(List<ClockAndWeatherItem> items)
        {
            var js = new JavaScriptSerializer();
            return js.Serialize(items);
        }

        private static List<ClockAndWeatherItem> DeserializLocations(string items)
        {
            var js = new JavaScriptSerializer();
            return js.Deserialize<List<ClockAndWeatherItem>>(items);
        }

        /// <summary>
        /// Returning true for string is what lets callers send stored text to ConvertFrom.
        /// </summary>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			if (sourceType == typeof(string)) return true;
			return base.CanConvertFrom(context, sourceType);
		}
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			// A null or non-string value falls through to the base converter.
			string s = value as string;
			if (s != null)
                return DeserializLocations(s);
			return base.ConvertFrom(context, culture, value);
		}

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
            // A null value fails the type test and also goes to the base converter.
            if (destinationType == typeof(string) && value is List<ClockAndWeatherItem>)
			{
				var items = value as List<ClockAndWeatherItem>;
				return SerializiLocations(items);
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}
    }



}
