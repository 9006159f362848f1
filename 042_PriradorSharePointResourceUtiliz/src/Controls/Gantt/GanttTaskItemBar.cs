namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Shapes;
    using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;

    /// <summary>
    /// Written from its callers (GanttTaskItemsControl, GanttChartRows, the trackers, converters and
    /// MainPage): the bar of one task (its DataContext is the GanttTaskView) in the chart, with the
    /// cues and popups its template shows while the bar is moved, resized or linked.
    /// </summary>
    public class GanttTaskItemBar : BaseGanttCharItem
    {
        public static readonly DependencyProperty TaskSpecificColorsProperty = DependencyProperty.Register("TaskSpecificColors", typeof(TaskSpecificColors), typeof(GanttTaskItemBar),
            new PropertyMetadata(null, ItemSpecificColorsChanged));
        public static readonly DependencyProperty ConnectorCueVisibilityProperty = DependencyProperty.Register("ConnectorCueVisibility", typeof(Visibility), typeof(GanttTaskItemBar), new PropertyMetadata(Visibility.Collapsed));
        public static readonly DependencyProperty ConnectorCueBorderVisibilityProperty = DependencyProperty.Register("ConnectorCueBorderVisibility", typeof(Visibility), typeof(GanttTaskItemBar), new PropertyMetadata(Visibility.Collapsed));
        public static readonly DependencyProperty ResizeCueVisibilityProperty = DependencyProperty.Register("ResizeCueVisibility", typeof(Visibility), typeof(GanttTaskItemBar), new PropertyMetadata(Visibility.Collapsed));
        public static readonly DependencyProperty CueBorderCanvasLeftProperty = DependencyProperty.Register("CueBorderCanvasLeft", typeof(double), typeof(GanttTaskItemBar), new PropertyMetadata(0.0));
        public static readonly DependencyProperty IsHighlightedProperty = DependencyProperty.Register("IsHighlighted", typeof(bool), typeof(GanttTaskItemBar), new PropertyMetadata(false));
        public static readonly DependencyProperty IsTaskReadOnlyProperty = DependencyProperty.Register("IsTaskReadOnly", typeof(bool), typeof(GanttTaskItemBar), new PropertyMetadata(false));

        public GanttTaskItemBar(BaseGanttItemsControl parentItemsControl) : base(parentItemsControl)
        {
            DefaultStyleKey = typeof(GanttTaskItemBar);
            SetBinding(StartTimeProperty, new Binding("Task.StartTime"));
            SetBinding(EndTimeProperty, new Binding("Task.EndTime"));
        }

        public GanttTaskView TaskView => DataContext as GanttTaskView;
        public bool IsMilestone => TaskView != null && TaskView.IsMilestone;
        public bool IsParent => TaskView != null && TaskView.IsParent;

        public Visibility ConnectorCueVisibility
        {
            get { return (Visibility)GetValue(ConnectorCueVisibilityProperty); }
            set { SetValue(ConnectorCueVisibilityProperty, value); }
        }

        public Visibility ConnectorCueBorderVisibility
        {
            get { return (Visibility)GetValue(ConnectorCueBorderVisibilityProperty); }
            set { SetValue(ConnectorCueBorderVisibilityProperty, value); }
        }

        public Visibility ResizeCueVisibility
        {
            get { return (Visibility)GetValue(ResizeCueVisibilityProperty); }
            set { SetValue(ResizeCueVisibilityProperty, value); }
        }

        /// <summary>The left of the cue that follows the mouse while the bar is moved.</summary>
        public double CueBorderCanvasLeft
        {
            get { return (double)GetValue(CueBorderCanvasLeftProperty); }
            set { SetValue(CueBorderCanvasLeftProperty, value); }
        }

        public bool IsHighlighted
        {
            get { return (bool)GetValue(IsHighlightedProperty); }
            set { SetValue(IsHighlightedProperty, value); }
        }

        public bool IsTaskReadOnly
        {
            get { return (bool)GetValue(IsTaskReadOnlyProperty); }
            set { SetValue(IsTaskReadOnlyProperty, value); }
        }

        /// <summary>The bar's left in the chart: the scale units from the view's start to the task's start.</summary>
        public double CanvasLeft => TimeScaleCalculator.CountWorkUnitsBetween(TimeScaleType, ViewStartTime, StartTime, WorkTimeSchedule) * TimeBandWidth;
        public double OriginalLeft => CanvasLeft;
        public double OriginalWidth => TimeScaleCalculator.CountWorkUnitsBetween(TimeScaleType, StartTime, EndTime, WorkTimeSchedule) * TimeBandWidth;

        public double GetCueBorderCanvasLeft()
        {
            return CueBorderCanvasLeft;
        }

        // Template parts.
        internal Popup shiftingInfoPopup;
        internal Popup connectingInfoPopup;
        internal Line toBeShiftedRectangle;
        private FrameworkElement resizeGrip;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            shiftingInfoPopup = GetTemplateChild("ShiftingInfoPopup") as Popup;
            connectingInfoPopup = GetTemplateChild("ConnectingInfoPopup") as Popup;
            toBeShiftedRectangle = GetTemplateChild("ToBeShiftedRectangle") as Line;
            resizeGrip = GetTemplateChild("ResizeGrip") as FrameworkElement;
        }

        // A press starts one of the trackers: on a group's row it draws a new task under the group, on the
        // resize grip it resizes the bar, elsewhere it moves the bar or (dragged onto another) links it.
        private Point pressPoint;
        private bool shifting;
        private TaskResizeTracker resizeTracker;
        private NewTaskResizeTracker newTaskTracker;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (TaskView == null || IsTaskReadOnly)
                return;
            pressPoint = e.GetPosition(this);
            if (TaskView.IsGroup)
                newTaskTracker = new NewTaskResizeTracker(this, pressPoint.X);
            else if (resizeGrip != null && resizeGrip.IsMouseOver)
                resizeTracker = new TaskResizeTracker(this);
            else
            {
                ShiftAndConnectionTracker.Global.StartTracking(this, pressPoint.X, pressPoint.Y);
                shifting = true;
            }
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point point = e.GetPosition(this);
            if (resizeTracker != null)
                resizeTracker.ResizeTo(OriginalWidth + point.X - pressPoint.X);
            else if (newTaskTracker != null)
                newTaskTracker.ResizeTo(point.X - pressPoint.X);
            else if (shifting)
                ShiftAndConnectionTracker.Global.MouseMovedTo(point.X - pressPoint.X, point.Y - pressPoint.Y);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            ReleaseMouseCapture();
            if (resizeTracker != null && resizeTracker.HasChanged)
                resizeTracker.Task.Duration = resizeTracker.ProposedDuration;
            if (newTaskTracker != null && newTaskTracker.ProposedDuration > TimeSpan.Zero)
                VisualTreeHelpers.FindAncestor<GanttControl>(this).OnCreateNewTask(TaskView.Task, newTaskTracker.ProposedStart, newTaskTracker.ProposedEnd);
            if (shifting)
                ShiftAndConnectionTracker.Global.EndTracking(false);
            resizeTracker = null;
            newTaskTracker = null;
            shifting = false;
        }

        /// <summary>Ends a move: the cue goes back onto the bar.</summary>
        internal void HandlingShifting()
        {
            CueBorderCanvasLeft = CanvasLeft;
        }

        public override void OnUpdateUI()
        {
            CueBorderCanvasLeft = CanvasLeft;
        }

        protected override DependencyProperty GetItemSpecificLookProperty() => TaskSpecificColorsProperty;

        protected override object GetDataSourceForColorBinding() => TaskView?.Task;

        protected override object GetConverterParamForColorBinding() => TaskView?.Task;

        protected override void UpdateColors() { }
    }

    /// <summary>Written from its callers (GanttTaskIntervalBar, TaskColorCodingValueConverter): a task's own bar colours.</summary>
    public class TaskSpecificColors
    {
        public System.Windows.Media.Brush TaskItemBarFill { get; set; }
    }

    /// <summary>Written from its caller (GanttControl): the time-scale header part of its template.</summary>
    public class TimeSpanHeaders : Control
    {
    }

    /// <summary>Written from its callers (GanttControl, MainPage): the navigation part of the control's template, captioned with the visible range.</summary>
    public class NavigationPanel : Control
    {
        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register("Caption", typeof(string), typeof(NavigationPanel), new PropertyMetadata(null));

        public string Caption
        {
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }

        internal void UpdateTimescaleCaption()
        {
            GanttChart chart = VisualTreeHelpers.FindAncestor<GanttControl>(this)?.GanttChart;
            if (chart != null)
                Caption = chart.VisibleStartTime.ToShortDateString() + " - " + chart.VisibleEndTime.ToShortDateString();
        }
    }
}

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    using System;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// Written from its callers (GanttControl, MainPage): the task table part of the Gantt control's
    /// template. (056's GanttTable belongs to another GanttControl, whose members this one lacks.)
    /// </summary>
    public class GanttTable : DataGrid, IGanttDataGridVirtualizationReporting
    {
        public event EventHandler TemplateApplied;

        internal ScrollBar VerticalScrollBar { get; private set; }

        internal DataGridRow FirstVisibleRow => VisualTreeHelpers.GetTopmostDataGridRow(this);

        /// <summary>The indent of a task's name: one step a level, and one more where a leaf has no expander.</summary>
        internal static double CalculateIndentWidth(int indentLevel, bool isParent)
        {
            return (indentLevel + (isParent ? 0 : 1)) * 16.0;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            VerticalScrollBar = GetTemplateChild("VerticalScrollbar") as ScrollBar;
            TemplateApplied?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Rows follow their tasks' IsVisible again after rows were expanded or collapsed.</summary>
        internal void RefreshRowVisibility()
        {
            Items.Refresh();
        }

        // The WPF DataGrid follows inserted items itself, so inserts need no report.
        void IGanttDataGridVirtualizationReporting.OnRowsInsertedAfter(int index, int count, int targetIndex) { }
        void IGanttDataGridVirtualizationReporting.OnRowsInsertedBefore(int index, int count, int targetIndex) { }
    }

    /// <summary>Written from its caller (GanttControl): how the control tells its table of moved rows.</summary>
    internal interface IGanttDataGridVirtualizationReporting
    {
        void OnRowsInsertedAfter(int index, int count, int targetIndex);
        void OnRowsInsertedBefore(int index, int count, int targetIndex);
    }
}
