using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
	/// <summary>
	/// Converter that converts bool value to <see cref="Visibility"/>.
	/// </summary>
	public class BoolToVisibilityConverter : IValueConverter
	{
		/// <summary>
		/// Gets or sets a value indicating reverse or not convert.
		/// </summary>
		/// <value><c>true</c> if reverse convert is required; otherwise, <c>false</c>.</value>
		protected bool Reverse {
			get;
			set;
		}

		#region IValueConverter Members

		/// <summary>
		/// Converts the bool value to <see cref="Visibility"/>.
		/// </summary>
		/// <param name="value">The value of bool type.</param>
		/// <param name="targetType">Type of the target (should be <see cref="Visibility"/>).</param>
		/// <param name="parameter">The parameter (not used).</param>
		/// <param name="culture">The culture (not used).</param>
		/// <returns><see cref="Visibility"/> value.</returns>
		public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			// The value must be a boxed bool; null or any other type throws.
			bool boolValue = ((bool)value);
			// With Reverse set, true maps to Collapsed and false to Visible.
			if (!Reverse) {
				return boolValue ? Visibility.Visible : Visibility.Collapsed;
			} else {
				return boolValue ? Visibility.Collapsed : Visibility.Visible;
			}
		}

		/// <summary>
		/// Converts the <see cref="Visibility"/> to bool value.
		/// </summary>
		/// <param name="value">The <see cref="Visibility"/> value.</param>
		/// <param name="targetType">Type of the target (should be bool).</param>
		/// <param name="parameter">The parameter (not used).</param>
		/// <param name="culture">The culture (not used).</param>
		/// <returns>bool value.</returns>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			// The value must be a boxed Visibility.
			Visibility visibility = (Visibility)value;
			// Any value other than Visible counts as false (or true when Reverse is set), so a
			// round trip through Hidden-like states is not preserved.
			if (!Reverse) {
				return (visibility == Visibility.Visible) ? true : false;
			} else {
				return (visibility == Visibility.Visible) ? false : true;
			}
		}

		#endregion
	}
}
