/*
 * Maps a filter operator value to its entry in a shared operator collection. Going back, it
 * unwraps an EnumContainer to its original value.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

namespace Prirador.SharePoint.ResourceUtilizationView.Filters
{
	public class EnumValueConverter : IValueConverter
	{
		/// <summary>
		/// One static collection, built once, serves every converter instance.
		/// </summary>
		private static FilterOperatorTypeCollection _filterOperators = new FilterOperatorTypeCollection();
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// The value must unbox to int and lie within the collection's index range.
			return _filterOperators[(int)value];
			
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value == null)
				return null;
			
			// A value that already has the target type passes through unchanged; any other
			// non-null value must be an EnumContainer.
			if (value.GetType() == targetType)
				return value;

			var enumContainer = (EnumContainer)value;
			return enumContainer.EnumOriginalValue;
		}

		#endregion
	}
}
