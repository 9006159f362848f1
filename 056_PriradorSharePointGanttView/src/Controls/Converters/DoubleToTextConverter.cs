using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
	/// <summary>
	/// Converter that converts from double to string.
	/// </summary>
	public class DoubleToTextConverter : IValueConverter
	{
		#region IValueConverter Members

		/// <summary>
		/// Converts the double value to string.
		/// </summary>
		/// <param name="value">The double value.</param>
		/// <param name="targetType">Type of the target (should be string).</param>
		/// <param name="parameter">The parameter (not used).</param>
		/// <param name="culture">The culture.</param>
		/// <returns>string value.</returns>
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			// A TimeSpan is shown as whole or fractional days with at most two decimals, so 36
			// hours shows as "1.5".
			if (value is double) {
				double d = (double)value;
				return d.ToString("G");
			} else if (value is TimeSpan) {
				return ((TimeSpan)value).TotalDays.ToString("0.##");
			}
			return string.Empty;
		}

		/// <summary>
		/// Converts the string value to double.
		/// </summary>
		/// <param name="value">The string value.</param>
		/// <param name="targetType">Type of the target (should be double).</param>
		/// <param name="parameter">The parameter (not used).</param>
		/// <param name="culture">The culture.</param>
		/// <returns>double value.</returns>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			if (value == null) {
				return null;
			}
			double result;
			// A TimeSpan target reads the text as a number of days, and text that does not parse
			// yields TimeSpan.Zero.
			if (targetType == typeof(TimeSpan)) {
				if (value is TimeSpan) {
					return value;
				}
				if (double.TryParse(value.ToString(), out result)) {
					return TimeSpan.FromDays(result);
				}
				return TimeSpan.Zero;
			}
			if (value is double) {
				return value;
			}
			// Text that does not parse becomes 0 rather than a binding error.
			if (double.TryParse(value.ToString(), out result)) {
				return result;
			}
			return 0d;
		}

		#endregion
	}
}
