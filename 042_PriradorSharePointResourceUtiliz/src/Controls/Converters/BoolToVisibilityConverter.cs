using System;
using System.Windows;
using System.Windows.Data;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters {
  /// <summary>
  /// Converts a bool value to Visibility
  /// </summary>
  public class BoolToVisibilityConverter : IValueConverter {
    private bool _reverse;

    /// <summary>
    /// Value converter
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="targetType">The target type.</param>
    /// <param name="parameter">The parameter.</param>
    /// <param name="culture">The culture.</param>
    /// <returns></returns>
    public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
      // The value must be a non-null bool; null or any other type throws instead of falling back
      // to a default.
      var boolValue = (bool)value;
      // With Reverse unset, true gives Visible and false gives Collapsed; with Reverse set, the
      // two results swap.
      if (!Reverse)
        return boolValue ? Visibility.Visible : Visibility.Collapsed;
      else
        return boolValue ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Converts from visibility value back to bool
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="targetType">The target type.</param>
    /// <param name="parameter">The parameter.</param>
    /// <param name="culture">The culture.</param>
    /// <returns></returns>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
      var visibliltyValue = (Visibility)value;
      // Only Visible counts as shown, so with Reverse set any other Visibility value converts back
      // to true.
      if (!Reverse)
        return visibliltyValue == Visibility.Visible;
      else
        return visibliltyValue != Visibility.Visible;
    }

    /// <summary>
    /// Reverses original value: shows Visible instead of Collapsed and vice versa.
    /// </summary>
    protected bool Reverse {
      get {
        return _reverse;
      }
      set {
        _reverse = value;
      }
    }
  }
}
