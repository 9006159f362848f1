/*
 * Chart background panel on a BaseScalePanelRenderer that exposes brushes for working and
 * non-working time and the WorkTimeSchedule that separates them. Mouse-wheel turns over it are
 * sent to the vertical scroll of the owning GanttControl's GanttTable.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Input;
using System.Windows.Media;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    public class GanttChartBackground : BaseScalePanelRenderer
    {
        /// <summary>
        /// These properties have no change callbacks, so setting them triggers nothing in this
        /// class.
        /// </summary>
        public static readonly DependencyProperty NonWorkingTimeBackgroundProperty = DependencyProperty.Register("NonWorkingTimeBackground", typeof(Brush), typeof(GanttChartBackground), new PropertyMetadata((PropertyChangedCallback)null));
        public static readonly DependencyProperty WorkingTimeBackgroundProperty = DependencyProperty.Register("WorkingTimeBackground", typeof(Brush), typeof(GanttChartBackground), new PropertyMetadata((PropertyChangedCallback)null));
        public static readonly DependencyProperty WorkTimeScheduleProperty = DependencyProperty.Register("WorkTimeSchedule", typeof(WorkTimeSchedule), typeof(GanttChartBackground), new PropertyMetadata((PropertyChangedCallback)null));

        private GanttControl ganttControl;

        public GanttChartBackground()
        {
            // The default style key makes the control look up its template under its own type.
            DefaultStyleKey = typeof(GanttChartBackground);
        }

        public GanttControl GanttControl
        {
            get
            {
                // The lookup walks up the visual tree; a null result is not cached, so the search
                // runs again on the next access.
                if (ganttControl == null)
                {
                    ganttControl = VisualTreeHelpers.FindParentElement<GanttControl>(this);
                }
                return ganttControl;
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            // Scrolls through the table's automation peer, moving it one small step up or down.
            IScrollProvider scrollProvider = FrameworkElementAutomationPeer.CreatePeerForElement(GanttControl.GanttTable) as IScrollProvider;
            if (scrollProvider != null && scrollProvider.VerticallyScrollable)
            {
                // A positive delta, the wheel turned away from the user, scrolls up; zero or
                // negative scrolls down.
                if (e.Delta > 0)
                {
                    scrollProvider.Scroll(ScrollAmount.NoAmount, ScrollAmount.SmallDecrement);
                }
                else
                {
                    scrollProvider.Scroll(ScrollAmount.NoAmount, ScrollAmount.SmallIncrement);
                }
            }
            // Marking the event handled keeps enclosing scroll viewers from scrolling as well.
            e.Handled = true;
            base.OnMouseWheel(e);
        }

        public Brush NonWorkingTimeBackground
        {
            get { return (Brush)GetValue(NonWorkingTimeBackgroundProperty); }
            set { SetValue(NonWorkingTimeBackgroundProperty, value); }
        }

        public Brush WorkingTimeBackground
        {
            get { return (Brush)GetValue(WorkingTimeBackgroundProperty); }
            set { SetValue(WorkingTimeBackgroundProperty, value); }
        }

        public WorkTimeSchedule WorkTimeSchedule
        {
            get { return (WorkTimeSchedule)GetValue(WorkTimeScheduleProperty); }
            set { SetValue(WorkTimeScheduleProperty, value); }
        }
    }
}
