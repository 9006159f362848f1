/*
 * Passes values to the view unchanged; on the way back it turns the TextResources.NotSetValue
 * placeholder string into an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;
namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{

	public class ChoiceToValueConverter : IValueConverter
	{

		// Constructors, initializers:

		public ChoiceToValueConverter()
		{
		}

		// Methods:

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value;
		}
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Only a string equal to the placeholder is replaced; other values, null included,
			// return as given.
			if (value is string && (string)value == TextResources.NotSetValue)
			{
				return string.Empty;
			}
			return value;
		}
	}
}
