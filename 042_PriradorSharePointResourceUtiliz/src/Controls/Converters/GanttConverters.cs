namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using System.Windows.Media.Effects;
    using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;
    using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;

    /// <summary>Written from its callers (the resize trackers): a time as the trackers' popups show it.</summary>
    internal static class DateTimeToTextConverter
    {
        public static string ToText(DateTime time)
        {
            return time.ToString("g", CultureInfo.CurrentCulture);
        }
    }

    /// <summary>Written from its caller (GanttTaskView): a row is indented one level below its parent's row.</summary>
    internal class IndentLevelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is int ? (int)value + 1 : 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>Written from its caller (GanttDependencyLine): a highlighted line gets a glow.</summary>
    internal class HighlightToEffectConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return true.Equals(value) ? new DropShadowEffect { ShadowDepth = 0, BlurRadius = 6 } : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>Written from its caller (GanttControl), as 012's GanttTaskViewsConverter: the dependency views of a model.</summary>
    internal class GanttDependencyViewsConverter : IValueConverter
    {
        private readonly GanttControl control;

        public GanttDependencyViewsConverter(GanttControl control)
        {
            this.control = control;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            GanttModel model = value as GanttModel;
            return model != null ? new GanttDependencyViewCollection(model, control.TaskViews, control) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
