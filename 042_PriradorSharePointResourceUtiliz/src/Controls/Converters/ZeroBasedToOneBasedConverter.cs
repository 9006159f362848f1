/*
 * Shifts an integer binding value up by one for display, so index 0 shows as 1; it converts one
 * way only.
 */
using System;
using System.Windows.Data;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
	internal class ZeroBasedToOneBasedConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Null shows as 0, not 1.
			if (value == null)
				return 0;

			// Increment value by 1
			return ((int)value)+1;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Writing back from the target always throws.
			throw new NotSupportedException ();
		}

		#endregion
	}
}
