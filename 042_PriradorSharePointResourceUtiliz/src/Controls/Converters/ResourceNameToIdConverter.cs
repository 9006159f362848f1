/*
 * Converts between a ResourceInfo and its name for bindings. Forward gives the name; backward
 * builds a new ResourceInfo that holds the text, with ID set to -1.
 */
using System;
using System.Windows.Data;
using Prirador.SharePoint.ResourceUtilizationView;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
	public class ResourceNameToIdConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			ResourceInfo info = value as ResourceInfo;
			// Anything that is not a ResourceInfo, null included, shows as an empty string.
			if (info == null)
				return String.Empty;

			return info.Name;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value == null)
				return new ResourceInfo() { ID = -1, Name = String.Empty };

			return new ResourceInfo() { ID = -1, Name = value.ToString() };
		}

		#endregion
	}
}
