/*
 * Keeps the chart pane's time view in dependency properties and maps between pixels and times.
 * VisibleStartTime comes from ViewStartTimeConverter. A width divided by TimeBandWidth gives a
 * band count, which TimeScaleCalculator turns into a span for the current TimeScaleType.
 * OnApplyTemplate picks up the named template parts, which stay null before a template is applied
 * or when the template lacks them. Task bars report their adding and removal through two methods
 * that keep a private list in step.
 */
namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using Prirador.SharePoint.ResourceUtilizationView.Controls.Converters;
    using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;

    /// <summary>
    /// Written from its callers (GanttControl, MainPage, the bars, trackers and converters): the chart
    /// pane of the Gantt control. AnchorTime is the time at the middle of the view, ViewWidth the
    /// view's width in pixels and TimeBandWidth the width of one time band of the scale.
    /// </summary>
    public class GanttChart : Control
    {
        /// <summary>
        /// Metadata defaults are read once, when the type is first initialised, so the AnchorTime
        /// default is the date of that moment; ViewWidth 600 over TimeBandWidth 25 gives 24 bands.
        /// </summary>
        public static readonly DependencyProperty AnchorTimeProperty = DependencyProperty.Register("AnchorTime", typeof(DateTime), typeof(GanttChart), new PropertyMetadata(DateTime.Today));
        public static readonly DependencyProperty ViewWidthProperty = DependencyProperty.Register("ViewWidth", typeof(double), typeof(GanttChart), new PropertyMetadata(600.0));
        public static readonly DependencyProperty TimeBandWidthProperty = DependencyProperty.Register("TimeBandWidth", typeof(double), typeof(GanttChart), new PropertyMetadata(25.0));
        public static readonly DependencyProperty TimeScaleTypeProperty = DependencyProperty.Register("TimeScaleType", typeof(TimeScaleType), typeof(GanttChart), new PropertyMetadata(TimeScaleType.Days));

        private readonly List<GanttTaskItemBar> taskItemBars = new List<GanttTaskItemBar>();

        public GanttChart()
        {
            // Makes the control take the default style keyed to GanttChart, which supplies the
            // template whose parts OnApplyTemplate looks up.
            DefaultStyleKey = typeof(GanttChart);
        }

        public DateTime AnchorTime
        {
            get { return (DateTime)GetValue(AnchorTimeProperty); }
            set { SetValue(AnchorTimeProperty, value); }
        }

        public double ViewWidth
        {
            get { return (double)GetValue(ViewWidthProperty); }
            set { SetValue(ViewWidthProperty, value); }
        }

        public double TimeBandWidth
        {
            get { return (double)GetValue(TimeBandWidthProperty); }
            set { SetValue(TimeBandWidthProperty, value); }
        }

        public TimeScaleType TimeScaleType
        {
            get { return (TimeScaleType)GetValue(TimeScaleTypeProperty); }
            set { SetValue(TimeScaleTypeProperty, value); }
        }

        public DateTime VisibleStartTime => ViewStartTimeConverter.GetViewStartTime(this);

        /// <summary>
        /// Computed afresh on every read. With the defaults, 600 / 25 = 24 bands after the start,
        /// which the scale type converts to a span; TimeBandWidth must be above zero, since zero
        /// makes the band count infinite.
        /// </summary>
        public DateTime VisibleEndTime => VisibleStartTime + TimeScaleCalculator.ToTimeSpan(TimeScaleType, ViewWidth / TimeBandWidth);

        // Template parts.
        internal ScrollViewer ScrollViewerElement { get; private set; }
        internal ScrollViewer VerticalScrollViewerElement { get; private set; }
        internal FrameworkElement ScrollingContentControl { get; private set; }
        internal FrameworkElement PrintContent { get; private set; }
        internal FrameworkElement ChartPanel { get; private set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            ScrollViewerElement = GetTemplateChild("ScrollViewer") as ScrollViewer;
            VerticalScrollViewerElement = GetTemplateChild("VerticalScrollViewer") as ScrollViewer;
            ScrollingContentControl = GetTemplateChild("ScrollingContent") as FrameworkElement;
            PrintContent = GetTemplateChild("PrintContent") as FrameworkElement;
            ChartPanel = GetTemplateChild("ChartPanel") as FrameworkElement;
        }

        /// <summary>The time at a horizontal position in the view.</summary>
        internal DateTime GanttDateTimeFromPosition(double x)
        {
            // x is counted in bands from the view start: with TimeBandWidth 25, x = 100 lies 4
            // bands after VisibleStartTime.
            return VisibleStartTime + TimeScaleCalculator.ToTimeSpan(TimeScaleType, x / TimeBandWidth);
        }

        internal void ScrollToTime(DateTime time)
        {
            // Only the anchor moves; the start and end times follow on their next read.
            AnchorTime = time;
        }

        /// <summary>After printing changed its size, the view takes its width again and keeps its start.</summary>
        internal void AdjustAnchorTimeDueToWindowSizeChange()
        {
            // Read before ViewWidth changes, so the kept start is the one under the old width.
            // Then, for an ActualWidth of 800 and bands of 25, the anchor goes 800 / 2 / 25 = 16
            // bands past that start, which is the middle of the new view.
            DateTime start = VisibleStartTime;
            ViewWidth = ActualWidth;
            AnchorTime = start + TimeScaleCalculator.ToTimeSpan(TimeScaleType, ViewWidth / 2 / TimeBandWidth);
        }

        internal double GetPrintContentHeight()
        {
            // Falls back to the control's own height when the ScrollingContent part is absent or
            // the template has not been applied yet.
            return ScrollingContentControl != null ? ScrollingContentControl.ActualHeight : ActualHeight;
        }

        internal void OnTaskItemBarAdded(ValueEventArgs e)
        {
            // The cast throws if the value is not a task bar; a bar added twice stays in the list
            // twice.
            taskItemBars.Add((GanttTaskItemBar)e.Value);
        }

        internal void OnTaskItemBarRemoved(ValueEventArgs e)
        {
            // Drops only the first match; a bar that is not in the list is ignored.
            taskItemBars.Remove((GanttTaskItemBar)e.Value);
        }
    }
}
