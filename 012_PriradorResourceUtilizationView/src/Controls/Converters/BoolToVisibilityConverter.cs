using System;
using System.Windows;
using System.Windows.Data;

namespace Prirador.ResourceUtilization.View.Controls.Converters
{
	/// <summary>
	/// Converts a <see cref="Boolean"/> value to <see cref="Visibility"/> values.
	/// </summary>
	public class BoolToVisibilityConverter : IValueConverter 
    {
        private bool _Reverse;

		/// <summary>
		/// Converts the specified <see cref="Boolean"/> value to a <see cref="Visibility"/> value.
		/// </summary>
		/// <param name="value">Input <see cref="Boolean"/> value.</param>
		/// <param name="targetType">Not implemented.</param>
		/// <param name="parameter">Not implemented.</param>
		/// <param name="culture">Not implemented.</param>
		/// <returns><see cref="Visibility.Visible"/> if <c>true</c>, <see cref="Visibility.Collapsed"/> if <c>false</c>.</returns>
		public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Throws if value is null or not a bool.
			var result = (bool)value;

			if (!this.Reverse)
			{
				return result ? Visibility.Visible : Visibility.Collapsed;
			}
			else
			{
				return result ? Visibility.Collapsed : Visibility.Visible;
			}
		}

		/// <summary>
		/// Converts the specified <see cref="Visibility"/> value to its <see cref="Boolean"/> equivalent.
		/// </summary>
		/// <param name="value">Input <see cref="Visibility"/> value.</param>
		/// <param name="targetType">Not implemented.</param>
		/// <param name="parameter">Not implemented.</param>
		/// <param name="culture">Not implemented.</param>
		/// <returns><c>true</c> if <see cref="Visibility.Visible"/>, <c>false</c> if <see cref="Visibility.Collapsed"/>.</returns>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// In ConvertBack, any state other than Visible maps to false, or to true when
			// reversed.
			var result = (Visibility)value;

			if (!this.Reverse)
			{
				return result == Visibility.Visible;
			}
			else
			{
				return result != Visibility.Visible;
			}
		}
        
        /// <summary>
        /// Only subclasses can set Reverse, which swaps the meaning in both directions.
        /// </summary>
        protected bool Reverse
        {
            get { return this._Reverse; }
            set { this._Reverse = value; }
        }
	}
}
