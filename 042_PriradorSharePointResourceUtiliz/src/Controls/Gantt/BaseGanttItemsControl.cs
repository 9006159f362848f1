/*
 * Adds a bindable TaskItemBarStroke brush to the Gantt row control, stored as a dependency
 * property registered with no metadata, so its default is null and no callback runs when it
 * changes.
 */
using System.Windows.Controls;
using System.Windows;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;
using System.Windows.Media;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    public class BaseGanttItemsControl : GanttChartRows
    {

        public Brush TaskItemBarStroke
        {
            get { return (Brush)GetValue(TaskItemBarStrokeProperty); }
            set { SetValue(TaskItemBarStrokeProperty, value); }
        }

        public static readonly DependencyProperty TaskItemBarStrokeProperty =
            DependencyProperty.Register("TaskItemBarStroke", typeof(Brush), typeof(BaseGanttItemsControl), null);

    }
}
