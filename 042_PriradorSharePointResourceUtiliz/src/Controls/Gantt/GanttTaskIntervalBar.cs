/*
 * One bar in a task-interval row of the Gantt chart, showing the TaskInterval set as its Content.
 * The bar's left edge and width come from counting work units from the view start to the interval
 * start, and across the interval, then multiplying by the GanttControl's band width. Its fill is
 * chosen by comparing the task count with the control's yellow and red thresholds. Content changes
 * set TaskInterval, the title and the cursor inside an UpdateScope, then rebuild the colour
 * binding. OnUpdateUI hands redraws to UpdateScope.RequestUpdate, and both IBindableItem methods
 * lead to UpdateUI, which waits until the template has supplied BarRectangle. Clicking opens the
 * single task for editing or toggles the row's expansion.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shapes;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;
using System.Windows.Input;
using System.Windows.Media.Effects;
namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    public class GanttTaskIntervalBar : BaseGanttCharItem, IBindableItem
    {
        /// <summary>
        /// This is the property GetItemSpecificLookProperty returns, so the custom colour binding
        /// targets it; its change callback flips ColorsChanged through the base class.
        /// </summary>
        public static readonly DependencyProperty TaskSpecificColorsProperty = DependencyProperty.Register("TaskSpecificColors", typeof(TaskSpecificColors), typeof(GanttTaskIntervalBar), new PropertyMetadata(null, new PropertyChangedCallback(ItemSpecificColorsChanged)));
        public TaskSpecificColors TaskSpecificColors
        {
            get { return (TaskSpecificColors)GetValue(TaskSpecificColorsProperty); }
            set { SetValue(TaskSpecificColorsProperty, value); }
        }

        private ToolTip _toolTipControl;
        private ToolTip ToolTipControl
        {
            get { return _toolTipControl; }
            set { _toolTipControl = value; }
        }

        /// <summary>
        /// CanvasLeft and CanvasRight are the bar's pixel edges written by UpdateUI; CanvasRight is
        /// always CanvasLeft plus the computed width.
        /// </summary>
        public static readonly DependencyProperty CanvasLeftProperty = DependencyProperty.Register("CanvasLeft", typeof(double), typeof(GanttTaskIntervalBar), new PropertyMetadata(0.0));
        public double CanvasLeft
        {
            get { return (double)GetValue(CanvasLeftProperty); }
            set { SetValue(CanvasLeftProperty, value); }
        }

        public static readonly DependencyProperty CanvasRightProperty = DependencyProperty.Register("CanvasRight", typeof(double), typeof(GanttTaskIntervalBar), new PropertyMetadata(0.0));
        public double CanvasRight
        {
            get { return (double)GetValue(CanvasRightProperty); }
            set { SetValue(CanvasRightProperty, value); }
        }


        private Rectangle _barRectangle;
        private Rectangle BarRectangle
        {
            get { return _barRectangle; }
            set { _barRectangle = value; }
        }


        /// <summary>
        /// Set from Content in OnContentChanged. StartTime and EndTime follow it through
        /// self-relative bindings set in the constructor.
        /// </summary>
        public static readonly DependencyProperty TaskIntervalProperty = DependencyProperty.Register("TaskInterval", typeof(Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.TaskInterval), typeof(GanttTaskIntervalBar), new PropertyMetadata(null));
        public TaskInterval TaskInterval
        {
            get { return (TaskInterval)GetValue(TaskIntervalProperty); }
            set { SetValue(TaskIntervalProperty, value); }
        }


        /// <summary>
        /// Bound in the constructor to the ViewWidth of the GanttChart found at that time.
        /// </summary>
        public static readonly DependencyProperty ViewWidthProperty = DependencyProperty.Register("ViewWidth", typeof(double), typeof(GanttTaskIntervalBar), new PropertyMetadata(0.0));


        public double ViewWidth
        {
            get { return (double)GetValue(ViewWidthProperty); }
            set { SetValue(ViewWidthProperty, value); }
        }

        public static readonly DependencyProperty HighlightEffectProperty = DependencyProperty.Register("HighlightEffect", typeof(Effect), typeof(GanttTaskIntervalBar), new PropertyMetadata(null));

        public Effect HighlightEffect
        {
            get { return (Effect)GetValue(HighlightEffectProperty); }
            set { SetValue(HighlightEffectProperty, value); }
        }


        public static readonly DependencyProperty TaskTitleTextProperty = DependencyProperty.Register("TaskTitleText", typeof(string), typeof(GanttTaskIntervalBar), new PropertyMetadata(string.Empty));

        public string TaskTitleText
        {
            get { return (string)GetValue(TaskTitleTextProperty); }
            set { SetValue(TaskTitleTextProperty, value); }
        }

        /// <summary>
        /// UpdateUI does nothing until this is true, because BarRectangle only exists after the
        /// template is applied.
        /// </summary>
        bool _isTemplateApplied;
        private bool IsTemplateApplied
        {
            get { return _isTemplateApplied; }
            set { _isTemplateApplied = value; }
        }


        public GanttTaskIntervalBar(GanttTaskIntervalsControl parentItemsControl) : base(parentItemsControl)
        {
            this.DefaultStyleKey = typeof(GanttTaskIntervalBar);
            
            // Initial size only: Height is rebound below and Width is recalculated by UpdateUI.
            base.Height = 20.0;
            base.Width = 60.0;
            
			// This replaces the base constructor's RowHeight binding on the same property, so the
			// bar follows the parent's Height instead.
			Binding binding = new Binding("Height");
			binding.Source = parentItemsControl;
			base.SetBinding(HeightProperty, binding);

			binding = new Binding("Background");
			binding.Source = parentItemsControl;
			base.SetBinding(BackgroundProperty, binding);

			// Self-relative bindings make StartTime and EndTime track the current TaskInterval,
			// and each change goes through BoundPropertyChangedCallback and requests a redraw.
			binding = new Binding("TaskInterval.StartTime");
			binding.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
			base.SetBinding(BaseGanttCharItem.StartTimeProperty, binding);

			binding = new Binding("TaskInterval.EndTime");
			binding.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
			base.SetBinding(BaseGanttCharItem.EndTimeProperty, binding);

			binding = new Binding("ViewWidth");
			// GanttChart is resolved here, during construction, by walking up from the parent
			// items control.
			binding.Source = base.GanttChart;
			base.SetBinding(GanttTaskIntervalBar.ViewWidthProperty, binding);

			binding = new Binding("HighlightEffect");
			binding.Source = parentItemsControl;
			base.SetBinding(HighlightEffectProperty, binding);

            this.MouseLeftButtonDown += OnClick;
        }

        void OnClick(object sender, MouseButtonEventArgs args)
        {
            var mainPage = (MainPage)App.Current.RootVisual;
            // A click opens the task editor only when the data source config enables
            // single-interval links and the TaskInterval in DataContext holds exactly one task.
            if (this.DataContext != null && mainPage.DataSourceConfig.SingleTaskIntervalAsLink && ((TaskInterval)this.DataContext).Tasks.Count == 1)
            {
                var taskInfo = ((TaskInterval)this.DataContext).Tasks[0].DataSource as TaskInfo;
                TaskDialogs.RequestTaskEdit(taskInfo);
            }
            else
            {
                // Otherwise the click toggles the expanded state of the row's task view, reached
                // through the parent control's TaskItemBar.
                var taskBar = ((GanttTaskIntervalsControl)BaseItemsControl).TaskItemBar;
                var dataContext = taskBar.TaskView;
                dataContext.IsExpanded = !dataContext.IsExpanded;
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The template parts are found by name; a missing part gives null because of the as
            // casts.
            this.ToolTipControl = base.GetTemplateChild("TaskIntervalTooltip") as ToolTip;
            this.BarRectangle = base.GetTemplateChild("BarRectangle") as Rectangle;
            // Set before OnUpdateUI so that the guard in UpdateUI lets the first layout through.
            this.IsTemplateApplied = true;
            this.OnUpdateUI();
        }

        #region IBindableItem Members

        public void PartialUpdate(object tag)
        {
            // The tag is ignored; a partial update does the same work as a total one.
            TotalUpdate();
        }

        public void TotalUpdate()
        {
            UpdateUI();
        }

        #endregion //IBindableItem Members


        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            // The property changes below run inside an UpdateScope, the same type that OnUpdateUI
            // uses to request redraws.
            using (new UpdateScope())
            {
                if (newContent != null)
                {
                    // Content that is not a TaskInterval becomes null through the as cast and is
                    // treated like empty content.
                    this.TaskInterval = newContent as TaskInterval;
                }
                else
                {
                    this.TaskInterval = null;
                }
                if (this.TaskInterval != null)
                {
                    base.Cursor = Cursors.Arrow;
                    // Title rules: one task shows its TaskName, three tasks show "3" followed by
                    // AppointmentsString, and zero tasks show nothing. The hand cursor appears
                    // only for one task with links enabled.
                    if (this.TaskInterval.Tasks.Count == 1)
                    {
                        MainPage mainPage = (MainPage)App.Current.RootVisual;
                        if (mainPage.DataSourceConfig.SingleTaskIntervalAsLink)
                        {
                            base.Cursor = Cursors.Hand;
                        }
                        this.TaskTitleText = this.TaskInterval.Tasks[0].TaskName;
                    }
                    else if (this.TaskInterval.Tasks.Count > 1)
                    {
                        this.TaskTitleText = string.Format("{0} {1}", this.TaskInterval.Tasks.Count, TextResources.AppointmentsString);
                    }
                    else
                    {
                        this.TaskTitleText = string.Empty;
                    }
                }
                else
                {
                    this.TaskTitleText = string.Empty;
                }
            }
            // Runs after the scope has closed. Its data source is taken from DataContext, not from
            // the Content just handled.
            base.UpdateColorBinding();
        }
        protected override System.Windows.DependencyProperty GetItemSpecificLookProperty()
        {
            return GanttTaskIntervalBar.TaskSpecificColorsProperty;
        }

        protected override object GetConverterParamForColorBinding()
        {
            // With no DataContext this returns null, which makes UpdateColorBinding skip rebinding
            // entirely.
            if (base.DataContext == null)
            {
                return null;
            }
            return ((TaskInterval)base.DataContext);
        }

        protected override object GetDataSourceForColorBinding()
        {
            if (base.DataContext == null)
            {
                return null;
            }
            return ((TaskInterval)base.DataContext);
        }

        public override void OnUpdateUI()
        {
            UpdateScope.RequestUpdate(this, null);
        }
        /// <summary>
        /// Left empty: the bar's fill is set in UpdateUI from the task-count thresholds.
        /// </summary>
        protected override void UpdateColors()
        {
        }

        private void UpdateUI()
        {
            if (this.TaskInterval != null && this.IsTemplateApplied)
            {
                // The band width is read from GanttControl, not from this item's bound
                // TimeBandWidth. For example, if the view start to interval start counts 2 units
                // and the interval itself counts 2, with a band width of 25 the bar gets left 50,
                // width 50 and CanvasRight 100.
                double left = TimeScaleCalculator.CountWorkUnitsBetween(TimeScaleType, ViewStartTime, StartTime, WorkTimeSchedule) * this.GanttControl.TimeBandWidth;
                double width = TimeScaleCalculator.CountWorkUnitsBetween(TimeScaleType, StartTime, EndTime, WorkTimeSchedule) * this.GanttControl.TimeBandWidth;
                Canvas.SetLeft(this, left);
                this.CanvasLeft = left;
                this.Width = width;
                this.CanvasRight = this.CanvasLeft + this.Width;
                // An empty interval is still positioned and then collapsed.
                if (this.TaskInterval.Tasks.Count == 0)
                {
                    this.Visibility = Visibility.Collapsed;
                    return;
                }
                // The checks run in order: with YellowThreshold 2 and RedThreshold 4, 1 to 2 tasks
                // are green, 3 to 4 yellow, and 5 or more red. If YellowThreshold is not below
                // RedThreshold, no bar is yellow.
                if (this.TaskInterval.Tasks.Count <= this.GanttControl.YellowThreshold)
                {
                    this.Visibility = Visibility.Visible;
                    this.BarRectangle.Fill = this.GanttControl.GreenThresholdFill;
                    return;
                }
                if (this.TaskInterval.Tasks.Count <= this.GanttControl.RedThreshold)
                {
                    this.Visibility = Visibility.Visible;
                    this.BarRectangle.Fill = this.GanttControl.YellowThresholdFill;
                    return;
                }

                this.Visibility = Visibility.Visible;
                this.BarRectangle.Fill = this.GanttControl.RedThresholdFill;
            }
        }
    }
}
