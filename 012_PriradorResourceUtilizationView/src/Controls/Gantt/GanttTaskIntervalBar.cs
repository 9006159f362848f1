/*
 * Draws one task interval as a bar on a Gantt canvas. The bar's left edge and width come from
 * counting work units on the time scale: from the view start to the interval start, and from the
 * interval start to its end, each multiplied by the band width. Its fill depends on how many tasks
 * the interval holds. New content sets TaskInterval, the title text and the cursor. A click either
 * navigates to the interval's only task or toggles the expansion of the row's task view. Height,
 * background and highlight effect follow the owning intervals control through bindings. Layout
 * waits until both the template is applied and a TaskInterval is present.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Prirador.ResourceUtilization.View.Controls.Utils;

namespace Prirador.ResourceUtilization.View.Controls.Gantt
{
    /// <summary>
    /// Gantt-chart task interval
    /// </summary>
    public class GanttTaskIntervalBar : BaseGanttCharItem, IRefreshable {

        #region Properties

        /// <summary>
        /// Changes go to ItemSpecificColorsChanged, and GetItemSpecificLookProperty hands this
        /// property to the base class as the item-specific look.
        /// </summary>
        public static readonly DependencyProperty TaskSpecificColorsProperty =
            DependencyProperty.Register("TaskSpecificColors", typeof(TaskSpecificColors), typeof(GanttTaskIntervalBar), new PropertyMetadata(null, ItemSpecificColorsChanged));

        public TaskSpecificColors TaskSpecificColors {
            get { return (TaskSpecificColors)GetValue(TaskSpecificColorsProperty); }
            set { SetValue(TaskSpecificColorsProperty, value); }
        }

        /// <summary>
        /// Written only by DoUpdateVisualState, which mirrors the canvas left offset here as a
        /// bindable value.
        /// </summary>
        public static readonly DependencyProperty CanvasLeftProperty =
            DependencyProperty.Register("CanvasLeft", typeof(double), typeof(GanttTaskIntervalBar), new PropertyMetadata(0.0d));

        public double CanvasLeft {
            get { return (double)GetValue(CanvasLeftProperty); }
            set { SetValue(CanvasLeftProperty, value); }
        }

        /// <summary>
        /// Always set to CanvasLeft plus the computed Width after each layout pass.
        /// </summary>
        public static readonly DependencyProperty CanvasRightProperty =
            DependencyProperty.Register("CanvasRight", typeof(double), typeof(GanttTaskIntervalBar), new PropertyMetadata(0.0d));

        public double CanvasRight {
            get { return (double)GetValue(CanvasRightProperty); }
            set { SetValue(CanvasRightProperty, value); }
        }

        /// <summary>
        /// Filled from the content in OnContentChanged; the StartTime and EndTime bindings read
        /// through this property.
        /// </summary>
        public static readonly DependencyProperty TaskIntervalProperty =
            DependencyProperty.Register("TaskInterval", typeof(TaskInterval), typeof(GanttTaskIntervalBar), new PropertyMetadata(null));

        public TaskInterval TaskInterval {
            get { return (TaskInterval)GetValue(TaskIntervalProperty); }
            set { SetValue(TaskIntervalProperty, value); }
        }

        /// <summary>
        /// Bound in the constructor to the ViewWidth of the object returned by GanttChart.
        /// </summary>
        public static readonly DependencyProperty ViewWidthProperty =
            DependencyProperty.Register("ViewWidth", typeof(double), typeof(GanttTaskIntervalBar), new PropertyMetadata(0.0d));

        public double ViewWidth {
            get { return (double)GetValue(ViewWidthProperty); }
            set { SetValue(ViewWidthProperty, value); }
        }

        public static readonly DependencyProperty HighlightEffectProperty =
            DependencyProperty.Register("HighlightEffect", typeof(Effect), typeof(GanttTaskIntervalBar), new PropertyMetadata(null));

        public Effect HighlightEffect {
            get { return (Effect)GetValue(HighlightEffectProperty); }
            set { SetValue(HighlightEffectProperty, value); }
        }

        /// <summary>
        /// Holds the task name for a single task, a count with the appointments text for several
        /// tasks, and empty text otherwise.
        /// </summary>
        public static readonly DependencyProperty TaskTitleTextProperty =
            DependencyProperty.Register("TaskTitleText", typeof(string), typeof(GanttTaskIntervalBar), new PropertyMetadata(string.Empty));

        public string TaskTitleText {
            get { return (string)GetValue(TaskTitleTextProperty); }
            set { SetValue(TaskTitleTextProperty, value); }
        }
        #endregion

        /// <summary>
        /// Height 20 and Width 60 are only starting values: the Height binding below replaces the
        /// local 20, and DoUpdateVisualState overwrites Width.
        /// </summary>
        public GanttTaskIntervalBar(GanttTaskIntervalsControl ownerIntervalsControl) : base(ownerIntervalsControl) {
            DefaultStyleKey = typeof(GanttTaskIntervalBar);

            Height = 20;
            Width = 60;

            // Every bar in the row takes its height from the owning intervals control, so bars
            // stay as tall as the row.
            var heightBinding = new System.Windows.Data.Binding("Height");
            heightBinding.Source = ownerIntervalsControl;

            SetBinding(FrameworkElement.HeightProperty, heightBinding);

            var backgroundBinding = new System.Windows.Data.Binding("Background");
            backgroundBinding.Source = ownerIntervalsControl;

            SetBinding(Control.BackgroundProperty, backgroundBinding);

            // A self-relative path through TaskInterval lets StartTime follow whichever interval
            // is assigned later; while TaskInterval is null the binding supplies no value.
            var startBinding = new System.Windows.Data.Binding("TaskInterval.StartTime");
            startBinding.RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.Self);

            SetBinding(StartTimeProperty, startBinding);

            var endBinding = new System.Windows.Data.Binding("TaskInterval.EndTime");
            endBinding.RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.Self);

            SetBinding(EndTimeProperty, endBinding);

            var viewWidthBinding = new System.Windows.Data.Binding("ViewWidth");
            // The source is whatever GanttChart returns when the bar is constructed, and it is not
            // read again afterwards.
            viewWidthBinding.Source = GanttChart;

            SetBinding(ViewWidthProperty, viewWidthBinding);

            var highlightEffectBinding = new System.Windows.Data.Binding("HighlightEffect");
            highlightEffectBinding.Source = ownerIntervalsControl;

            SetBinding(HighlightEffectProperty, highlightEffectBinding);

            MouseLeftButtonDown += OnBarleftButtonDown;
        }

        /// <summary>
        /// The link branch runs only if DataContext is set, the root page config enables
        /// single-interval links, and the interval holds exactly one task; every other case,
        /// including a null DataContext, toggles expansion.
        /// </summary>
        private void OnBarleftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MainPage rootPage = (MainPage)Application.Current.RootVisual;

            if (DataContext != null && rootPage.DataSourceConfig.SingleTaskIntervalAsLink && ((TaskInterval) DataContext).Tasks.Count == 1)
            {
                // With the as cast, a data source that is not a TaskInfo gives null.
                TaskInfo task = ((TaskInterval) DataContext).Tasks[0].DataSource as TaskInfo;
                TaskNavigator.Navigate(task);
            }
            else
            {
                // Reaches the row's GanttTaskItemBar through the owning intervals control, which
                // finds it by ancestor search.
                GanttTaskItemBar ganttTaskItemBar = ((GanttTaskIntervalsControl)BaseItemsControl).TaskItemBar;
                GanttTaskView taskView = ganttTaskItemBar.TaskView;
                taskView.IsExpanded = !taskView.IsExpanded;
            }
            
        }


        #region GanttTaskInterval Swarm

        private ToolTip _intervalToolTip;
        private Rectangle _barRectangle;

        /// <summary>
        /// Guards DoUpdateVisualState, because _barRectangle only exists once the template has been
        /// applied.
        /// </summary>
        private bool OnTemplateApplied { get; set; }

        public override void OnApplyTemplate() {
            base.OnApplyTemplate();

            // Both parts are looked up by name with as casts, so a template without them leaves
            // the fields null.
            _intervalToolTip = GetTemplateChild("TaskIntervalTooltip") as ToolTip;
            _barRectangle = GetTemplateChild("BarRectangle") as Rectangle;
            OnTemplateApplied = true;
            // Runs a refresh right after the parts are found, so the first layout can use the
            // rectangle.
            OnUpdateUI();
        }

        /// <summary>
        /// The tag is ignored: a partial update does the same work as a full one.
        /// </summary>
        public void PartialUpdate(object tag) {
            TotalUpdate();          
        }

        public void TotalUpdate() {
            DoUpdateVisualState();
        }

        /// <summary>
        /// The cursor chosen here matches the click rule: a hand only when a single-task interval
        /// is treated as a link.
        /// </summary>
        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            using (new UpdateScope())
            {
                if (newContent != null)
                {
                    // The as cast gives null for content that is not a TaskInterval, which leaves
                    // the same state as null content.
                    TaskInterval = newContent as TaskInterval;
                }
                else
                {
                    TaskInterval = null;
                }

                if (TaskInterval != null)
                {
                    Cursor = Cursors.Arrow;
                    if (TaskInterval.Tasks.Count == 1)
                    {
                        MainPage rootPage = (MainPage) Application.Current.RootVisual;
                        if (rootPage.DataSourceConfig.SingleTaskIntervalAsLink)
                        {
                            Cursor = Cursors.Hand;
                        }

                        TaskTitleText =  TaskInterval.Tasks[0].TaskName;
                    }
                    else if (TaskInterval.Tasks.Count > 1)
                    {
                        // For three tasks the title is "3" followed by a space and the
                        // appointments text.
                        TaskTitleText = string.Format("{0} {1}", TaskInterval.Tasks.Count, TextResources.AppointmentsString);
                    }
                    else
                    {
                        TaskTitleText = string.Empty;
                    }
                }
                else
                {
                    TaskTitleText = string.Empty;
                }
            }

            // Runs after the update scope has been disposed, so the color binding sees the final
            // TaskInterval.
            UpdateColorBinding();            
        }

        protected override DependencyProperty GetItemSpecificLookProperty() {
            return TaskSpecificColorsProperty;
        }

        /// <summary>
        /// DataContext must be null or a TaskInterval, or the cast throws.
        /// </summary>
        protected override object GetConverterParamForColorBinding() {
            if(DataContext == null) {
                return null;
            } else {
                return (TaskInterval) DataContext;
            }
        }

        /// <summary>
        /// Returns the same interval as the converter parameter, so the color converter gets it
        /// both as its source and as its parameter.
        /// </summary>
        protected override object GetDataSourceForColorBinding() {
            if (DataContext == null) {
                return null;
            } else {
                return (TaskInterval)DataContext;
            }
        }

        /// <summary>
        /// Passes this bar to UpdateScope.Refresh with no tag.
        /// </summary>
        public override void OnUpdateUI() {
            UpdateScope.Refresh(this, null);
        }

        /// <summary>
        /// Left empty because the fill is chosen from the task count in DoUpdateVisualState.
        /// </summary>
        protected override void UpdateColors() {
        }

        /// <summary>
        /// Does nothing until both a TaskInterval and an applied template are present, so calls
        /// made earlier have no effect.
        /// </summary>
        private void DoUpdateVisualState() {
            if (TaskInterval != null && OnTemplateApplied)
            {                
                // The left offset counts work units from the view start to the interval start; for
                // 3 units at 40 px the bar starts at 120 px.
                double left = TimeScaleCalculator.CountWorkUnitsBetween(TimeScaleType, ViewStartTime, StartTime, WorkTimeSchedule) * GanttControl.TimeBandWidth;
                // The bar's width is the work units from start to end times the band width. For 2
                // units at 40 px it is 80 px.
                double width = TimeScaleCalculator.CountWorkUnitsBetween(TimeScaleType, StartTime, EndTime, WorkTimeSchedule) * GanttControl.TimeBandWidth;

                // Canvas.SetLeft places the bar in its parent canvas, and CanvasLeft and
                // CanvasRight expose the same edges for binding.
                Canvas.SetLeft(this, left );
                CanvasLeft = left;
                Width = width;
                CanvasRight = CanvasLeft + Width;

                // For example, with YellowThreshold 2 and RedThreshold 5: two tasks give green,
                // four give yellow, six give red, and zero hides the bar.
                if (TaskInterval.Tasks.Count == 0)
                {
                    // A collapsed bar still keeps the position and width computed above.
                    Visibility = Visibility.Collapsed;
                }
                else if (TaskInterval.Tasks.Count <= GanttControl.YellowThreshold)
                {
                    Visibility = Visibility.Visible;
                    _barRectangle.Fill = GanttControl.GreenThresholdFill;
                }
                else if (TaskInterval.Tasks.Count <= GanttControl.RedThreshold)
                {
                    Visibility = Visibility.Visible;
                    _barRectangle.Fill = GanttControl.YellowThresholdFill;
                }
                else
                {
                    Visibility = Visibility.Visible;
                    _barRectangle.Fill = GanttControl.RedThresholdFill;
                }
            }
        }
        #endregion


    }
}
