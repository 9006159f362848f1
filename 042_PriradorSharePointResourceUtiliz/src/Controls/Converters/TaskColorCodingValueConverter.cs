/*
 * Turns an AdditionalDataSource item into a TaskSpecificColors whose bar fill comes from the
 * item's TaskColor. The main page's view configuration decides whether that fill is a gradient or
 * a solid brush. Any other input yields null, and converting back is not supported.
 */
using System;
using System.Windows.Data;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;
using System.Windows;

using Prirador.SharePoint.ResourceUtilizationView.Controls.Converters;
namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    public class TaskColorCodingValueConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var task = value as AdditionalDataSource;
            if (task != null)
            {
                // The gradient choice is read at each conversion from the root visual, which must
                // be the MainPage or the cast throws.
                var gradient = ((MainPage)Application.Current.RootVisual).ViewConfig.Gradient;
                var sp = new TaskSpecificColors();
                if (gradient)
                {
                    sp.TaskItemBarFill = ColorHelper.CreateGradient(ColorHelper.FromRgb(task.TaskColor));
                }
                else
                {
                    sp.TaskItemBarFill = new System.Windows.Media.SolidColorBrush(ColorHelper.FromRgb(task.TaskColor));
                }
                return sp;
            }
            // Returning null for items that are not AdditionalDataSource leaves them without
            // task-specific colours.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
