/*
 * Builds a TaskSpecificColors object for a task bar from the ColorCodingInfo stored under the
 * "__ColorSchema" key of the task's TaskInfo data source. The Task comes through the converter
 * parameter, and the bound value is ignored. Null is returned when the parameter is not a Task,
 * the data source is not a TaskInfo, or no ColorCodingInfo is stored under that key.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Prirador.SharePoint.GanttView.Controls.Gantt;
using Prirador.SharePoint.GanttView.Controls.Gantt.Data;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    public class TaskColorCodingValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var task = parameter as Task;
            if (task == null)
            {
                return null;
            }

            var data = task.DataSource as TaskInfo;
            if (data != null && data["__ColorSchema"] is ColorCodingInfo)
            {
                var schema = (ColorCodingInfo)data["__ColorSchema"];
                var specificColors = new TaskSpecificColors();
                Brush tempBrush;
                // The Gradient flag is read from the root MainPage's view configuration on every
                // call. It affects only the bar fill; the progress fill is always a solid brush.
                var enableGradient = ((MainPage)Application.Current.RootVisual).ViewConfig.Gradient;
                // A color left null in the schema leaves the matching TaskSpecificColors property
                // unset. A schema with neither color therefore still returns an empty
                // TaskSpecificColors, not null.
                if (schema.TaskColor != null)
                {
                    if (enableGradient)
                    {
                        tempBrush = schema.TaskColor.Value.ToColor().ToGradientFill();
                    }
                    else
                    {
                        tempBrush = new SolidColorBrush(schema.TaskColor.Value.ToColor());
                    }

                    specificColors.TaskItemBarFill = tempBrush;
                }

                if (schema.TaskProgressColor != null)
                {
                    tempBrush = new SolidColorBrush(schema.TaskProgressColor.Value.ToColor());
                    specificColors.TaskItemProgressFill = tempBrush;
                }

                return specificColors;
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
