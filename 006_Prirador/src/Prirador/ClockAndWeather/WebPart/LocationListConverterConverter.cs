/*
 * Converts a List<ClockAndWeatherItem> to and from a JSON string, so the list can be stored as
 * text and read back. The public TypeConverter overrides handle only the string cases themselves.
 * CanConvertFrom accepts string input, ConvertFrom turns a string into a list through
 * DeserializeCollection, and ConvertTo turns a list into a string through SerializeCollection.
 * Every other source or destination type falls through to the base TypeConverter. Each private
 * helper creates its own JavaScriptSerializer, so the converter keeps no state between calls.
 */
namespace Prirador.ClockAndWeather.WebPart
{
    using System;
    using System.ComponentModel;
    using System.Collections.Generic;

    public class LocationListConverterConverter : TypeConverter
    {
        /// <summary>
        /// Serialize ClockAndWeatherItem[] array into string
        /// </summary>
        /// <param name="collection">Array which must be serialized to string</param>
        /// <returns>Serialized string</returns>
        private static string SerializeCollection(List<ClockAndWeatherItem> collection)
        {
            // The serializer's default settings apply, including its maximum JSON length, and the
            // same limit applies when DeserializeCollection reads the text back.
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // The result is a JSON array with one object per item, built from each item's public
            // members, and an empty list gives [].
            return serializer.Serialize(collection);
        }

        /// <summary>
        /// Deserialize string into array of ClockAndWeatherItem objects
        /// </summary>
        /// <param name="collection">String to deserialize</param>
        /// <returns>Array of ClockAndWeatherItem objects </returns>
        private static List<ClockAndWeatherItem> DeserializeCollection(string collection)
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // The text must be a JSON array whose members map onto ClockAndWeatherItem members.
            // Text that is not valid JSON makes the serializer throw, and that exception reaches
            // the ConvertFrom caller unchanged.
            return serializer.Deserialize<List<ClockAndWeatherItem>>(collection);
        }

        /// <summary>
        /// Indicates whether this converter can convert an object in the given source type to the native type of the converter
        /// </summary>
        /// <param name="context">An ITypeDescriptorContext that provides a format context.</param>
        /// <param name="sourceType">A Type that represents the type you want to convert from.</param>
        /// <returns>True if this converter can perform the conversion; otherwise, false.</returns>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // Only string is accepted directly, which keeps this answer in step with the string
            // branch of ConvertFrom.
            if (sourceType == typeof(string))
            {
                return true;
            }

            return base.CanConvertFrom(context, sourceType);
        }

        /// <summary>
        /// Converts the given object to the converter's native type.
        /// </summary>
        /// <param name="context">An ITypeDescriptorContext that provides a format context.</param>
        /// <param name="culture">A CultureInfo object. If a null reference (Nothing in Visual Basic) is passed, the current culture is assumed.</param>
        /// <param name="value">The Object to convert.</param>
        /// <returns>An Object that represents the converted value.</returns>
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value is string)
            {
                // Any string, including empty text, goes straight to the deserializer, with no
                // check that it holds JSON.
                return DeserializeCollection((string)value);
            }

            // Non-string values, including null, go to the base converter, which throws a
            // NotSupportedException for them.
            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// Converts the given object to another type. The most common types to convert are to and from a string object. The default implementation will make a call to ConvertTo.
        /// </summary>
        /// <param name="context">An ITypeDescriptorContext that provides a format context that can be used to extract additional information about the environment from which this converter is invoked. This parameter or properties of this parameter can be null if this converter is invoked without a format context.</param>
        /// <param name="culture">A CultureInfo object. If a null reference (Nothing in Visual Basic) is passed, the current culture is assumed.</param>
        /// <param name="value">The Object to convert.</param>
        /// <param name="destinationType">The Type to convert the value parameter to.</param>
        /// <returns>An Object that represents the converted value.</returns>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            // Both conditions must hold, so a null value or a list or array of any other type is
            // not serialized here, even when a string is requested.
            if (destinationType == typeof(string) && value is List<ClockAndWeatherItem>)
            {
                var collection = value as List<ClockAndWeatherItem>;
                return SerializeCollection(collection);
            }

            // Other cases go to the base converter, which for a string destination falls back to
            // ToString on the value.
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
