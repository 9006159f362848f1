/*
 * Draws the chart area behind the Gantt bars and exposes brushes for working and non-working time,
 * plus a work-time schedule, as dependency properties that styles and bindings can set. The owning
 * GanttControl is found by walking up the visual tree and cached. Mouse wheel input over this area
 * is sent to that control's GanttTable as vertical scrolling through its UI Automation scroll
 * provider.
 */
namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Automation.Peers;
    using System.Windows.Automation.Provider;
    using System.Windows.Input;
    using System.Windows.Media;
    using Prirador.SharePoint.GanttView.Controls;
    using Prirador.SharePoint.GanttView.Controls.Gantt;

    public class GanttChartBackground : BaseScalePanelRenderer
    {
        /// <summary>
        /// None of the three properties has a default value or change callback, so setting them
        /// triggers no work in this class.
        /// </summary>
        public static readonly DependencyProperty NonWorkingTimeBackgroundProperty = DependencyProperty.Register("NonWorkingTimeBackground", typeof(Brush), typeof(GanttChartBackground), null);
        public static readonly DependencyProperty WorkingTimeBackgroundProperty = DependencyProperty.Register("WorkingTimeBackground", typeof(Brush), typeof(GanttChartBackground), null);
        public static readonly DependencyProperty WorkTimeScheduleProperty = DependencyProperty.Register("WorkTimeSchedule", typeof(WorkTimeSchedule), typeof(GanttChartBackground), null);
        private GanttControl ownerGanttControl;

        public GanttChartBackground()
        {
            // Makes theme lookup use this type's default style, which supplies the template.
            base.DefaultStyleKey = typeof(GanttChartBackground);
        }

        public GanttControl GanttControl
        {
            get
            {
                // A null result is not cached, so the tree is searched again on later accesses
                // until a parent is found.
                if (this.ownerGanttControl == null)
                {
                    this.ownerGanttControl = VisualTreeUtils.FindParent<GanttControl>(this);
                }
                return this.ownerGanttControl;
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            // The cast yields null unless the table's automation peer implements IScrollProvider,
            // and then no scrolling happens.
            IScrollProvider provider = FrameworkElementAutomationPeer.CreatePeerForElement(this.GanttControl.GanttTable) as IScrollProvider;
            if ((provider != null) && provider.VerticallyScrollable)
            {
                // A positive delta (wheel turned away from the user) scrolls up one small step,
                // and zero or a negative delta scrolls down. The horizontal position is left
                // unchanged.
                if (e.Delta > 0)
                {
                    provider.Scroll(ScrollAmount.NoAmount, ScrollAmount.SmallDecrement);
                }
                else
                {
                    provider.Scroll(ScrollAmount.NoAmount, ScrollAmount.SmallIncrement);
                }
            }
            // The event is marked handled even when nothing scrolled, so it does not bubble on to
            // ancestor scroll viewers.
            e.Handled = true;
            base.OnMouseWheel(e);
        }

        public System.Windows.Media.Brush NonWorkingTimeBackground
        {
            get
            {
                return (System.Windows.Media.Brush) base.GetValue(NonWorkingTimeBackgroundProperty);
            }
            set
            {
                base.SetValue(NonWorkingTimeBackgroundProperty, value);
            }
        }

        public System.Windows.Media.Brush WorkingTimeBackground
        {
            get
            {
                return (System.Windows.Media.Brush) base.GetValue(WorkingTimeBackgroundProperty);
            }
            set
            {
                base.SetValue(WorkingTimeBackgroundProperty, value);
            }
        }

        public Prirador.SharePoint.GanttView.Controls.Gantt.WorkTimeSchedule WorkTimeSchedule
        {
            get
            {
                return (Prirador.SharePoint.GanttView.Controls.Gantt.WorkTimeSchedule) base.GetValue(WorkTimeScheduleProperty);
            }
            set
            {
                base.SetValue(WorkTimeScheduleProperty, value);
            }
        }
    }
}
