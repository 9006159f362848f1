/*
 * Provides the Gantt chart's background panel. It finds its enclosing GanttControl once and caches
 * it. It turns mouse-wheel movement over the background into vertical scrolling of that control's
 * table through the UI automation scroll pattern. It also exposes brushes for working and
 * non-working time and a work-time schedule as dependency properties, all defaulting to null,
 * which this class only stores.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Automation;

namespace Prirador.ResourceUtilization.View.Controls.Gantt {
    public class GanttChartBackground : BaseScalePanelRenderer {
        public GanttChartBackground() {
            this.DefaultStyleKey = typeof(GanttChartBackground);
        }

        GanttControl ganttControl;
        public GanttControl GanttControl {
            get {
                // The ancestor search runs on first access and the result is kept in the field,
                // but a null result is searched again on the next access because the field stays
                // null.
                if(ganttControl == null)
                    ganttControl = AncestorLocator.FindAncestor<GanttControl>(this);
                return ganttControl;
            }
        }
        protected override void OnMouseWheel(MouseWheelEventArgs e) {
            // An automation peer is created for the table and cast to IScrollProvider; if the peer
            // lacks that pattern the cast gives null and the wheel does not scroll.
            IScrollProvider scrollProvider = FrameworkElementAutomationPeer.CreatePeerForElement(GanttControl.GanttTable) as IScrollProvider;
            if(scrollProvider != null && scrollProvider.VerticallyScrollable) {
                // A positive delta scrolls up one small step, while zero or a negative delta
                // scrolls down one step; NoAmount leaves the horizontal position unchanged.
                if(e.Delta > 0)
                    scrollProvider.Scroll(ScrollAmount.NoAmount, ScrollAmount.SmallDecrement);
                else
                    scrollProvider.Scroll(ScrollAmount.NoAmount, ScrollAmount.SmallIncrement);
            }
            // The event is marked handled even when nothing scrolled, so handlers further up the
            // tree that do not ask for handled events will not receive it.
            e.Handled = true;
            base.OnMouseWheel(e);
        }





        #region NonWorkingTimeBackground
        public static readonly DependencyProperty NonWorkingTimeBackgroundProperty =
            DependencyProperty.Register("NonWorkingTimeBackground", typeof(Brush), typeof(GanttChartBackground), new PropertyMetadata(null));
        public Brush NonWorkingTimeBackground {
            get { return (Brush)GetValue(NonWorkingTimeBackgroundProperty); }
            set { SetValue(NonWorkingTimeBackgroundProperty, value); }
        }
        #endregion
        #region WorkingTimeBackground
        public static readonly DependencyProperty WorkingTimeBackgroundProperty =
            DependencyProperty.Register("WorkingTimeBackground", typeof(Brush), typeof(GanttChartBackground), new PropertyMetadata(null));
        public Brush WorkingTimeBackground {
            get { return (Brush)GetValue(WorkingTimeBackgroundProperty); }
            set { SetValue(WorkingTimeBackgroundProperty, value); }
        }
        #endregion
        #region WorkTimeSchedule
        public static readonly DependencyProperty WorkTimeScheduleProperty =
            DependencyProperty.Register("WorkTimeSchedule", typeof(WorkTimeSchedule), typeof(GanttChartBackground), new PropertyMetadata(null));
        public WorkTimeSchedule WorkTimeSchedule {
            get { return (WorkTimeSchedule)GetValue(WorkTimeScheduleProperty); }
            set { SetValue(WorkTimeScheduleProperty, value); }
        }

        #endregion
    }
}
