/*
 * Maps a ResourceInfo to its Name for display, and maps typed text back to a new ResourceInfo.
 * Convert gives empty text for null or for any other type. ConvertBack never looks up an existing
 * resource: each call builds a fresh ResourceInfo with ID -1, using an empty name when the value
 * is null.
 */
using System;
using System.Windows.Data;
using Prirador.SharePoint.GanttView.Controls.Gantt;
using Prirador.SharePoint.GanttView.Controls.Gantt.Data;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    public class ResourceNameToIdConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            ResourceInfo resource = value as ResourceInfo;
            if (resource == null)
            {
                return string.Empty;
            }

            return resource.Name;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                ResourceInfo info = new ResourceInfo();
                info.ID = -1;
                info.Name = string.Empty;
                return info;
            }

            ResourceInfo info1 = new ResourceInfo();
            info1.ID = -1;
            info1.Name = value.ToString();
            return info1;
        }
    }
}
