/*
 * Turns an int color into a SolidColorBrush for bindings; when the value is not an int it parses
 * the converter parameter as the int color instead, and it returns null when neither is available.
 * Converting back is not supported.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{

	public class IntColorToBrushConverter : IValueConverter
	{
		#region IValueConverter Members


		public object Convert( object value , Type targetType , object parameter , System.Globalization.CultureInfo culture )
		{
			int? intValue = value as int? ;

			if( intValue.HasValue )
				return new SolidColorBrush( ColorHelper.FromRgb( intValue.Value ) ) ;

			if( parameter != null )
				return new SolidColorBrush( ColorHelper.FromRgb( int.Parse( parameter.ToString() ) ) ) ;

			return null ;
		}

		public object ConvertBack( object value , Type targetType , object parameter , System.Globalization.CultureInfo culture )
		{
			throw new NotSupportedException() ;
		}

		#endregion IValueConverter Members
	}
}
