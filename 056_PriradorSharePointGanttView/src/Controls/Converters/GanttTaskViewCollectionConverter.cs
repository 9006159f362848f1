/*
 * Wraps a bound GanttModel in a GanttTaskViewCollection tied to the GanttControl given at
 * construction, so one converter instance serves one control. Any other value, including null,
 * converts to null, and converting back throws NotSupportedException.
 */
using System;
using System.Windows.Data;
using Prirador.SharePoint.GanttView.Controls.Gantt;
using Prirador.SharePoint.GanttView.Controls.Gantt.Data;

namespace Prirador.SharePoint.GanttView.Controls.Converters
{
    internal class GanttTaskViewCollectionConverter : IValueConverter
    {
        private GanttControl myGantt;

        public GanttTaskViewCollectionConverter(GanttControl myGantt)
        {
            this.myGantt = myGantt;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            GanttModel gantt = value as GanttModel;
            if (gantt != null)
            {
                return new GanttTaskViewCollection(gantt, this.myGantt);
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
