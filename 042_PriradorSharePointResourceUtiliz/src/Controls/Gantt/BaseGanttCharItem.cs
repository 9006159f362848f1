/*
 * Abstract base for items drawn in a Gantt chart row. The constructor binds the item's timescale,
 * band width, view window, row height, work schedule and bar stroke to the parent items control.
 * Changes to the time-related properties go through BoundPropertyChangedCallback into the virtual
 * OnBoundPropertyChanged and then the abstract OnUpdateUI. Colour handling is separate: setting
 * CustomColorBinding rebuilds a binding from the subclass's data source onto the subclass's
 * item-specific property. Changes to TaskItemBarStroke or to that property flip the private
 * ColorsChanged flag, whose callback runs the abstract UpdateColors. The parent GanttChart and
 * GanttControl are found by walking up from the parent items control and are then cached.
 */
using System;
using System.Windows;
using System.Windows.Controls;  
using System.Windows.Data;
using System.Windows.Media;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    public abstract class BaseGanttCharItem : ContentControl
    {
        /// <summary>
        /// TimeScaleType, TimeBandWidth, the view window, StartTime, EndTime and WorkTimeSchedule
        /// all share BoundPropertyChangedCallback, so changing any of them asks the subclass to
        /// redraw.
        /// </summary>
        public static readonly DependencyProperty TimeScaleTypeProperty = DependencyProperty.Register("TimeScaleType", typeof(TimeScaleType), typeof(BaseGanttCharItem), new PropertyMetadata(TimeScaleType.Hours, new PropertyChangedCallback(BoundPropertyChangedCallback)));
        /// <summary>
        /// The 25.0 default only applies until the constructor's binding to the parent's
        /// TimeBandWidth supplies a value.
        /// </summary>
        public static readonly DependencyProperty TimeBandWidthProperty = DependencyProperty.Register("TimeBandWidth", typeof(double), typeof(BaseGanttCharItem), new PropertyMetadata(25.0, new PropertyChangedCallback(BoundPropertyChangedCallback)));
        /// <summary>
        /// The Binding object itself is stored as the value; its callback builds a new binding from
        /// it instead of applying it directly.
        /// </summary>
        public static readonly DependencyProperty CustomColorBindingProperty = DependencyProperty.Register("CustomColorBinding", typeof(Binding), typeof(BaseGanttCharItem), new PropertyMetadata(null, new PropertyChangedCallback(UpdateColoursFromBinding)));

        /// <summary>
        /// Only the change of this flag matters, not its value: every flip raises RefreshBarUI,
        /// which calls UpdateColors.
        /// </summary>
        private static readonly DependencyProperty ColourChangedForcer = DependencyProperty.Register("ColorsChanged", typeof(bool), typeof(BaseGanttCharItem), new PropertyMetadata(true, new PropertyChangedCallback(RefreshBarUI)));

        private static void RefreshBarUI(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // The property is registered on this class, so the sender is an instance of it or of a
            // subclass.
            BaseGanttCharItem ganttChartItem = obj as BaseGanttCharItem;
            ganttChartItem.UpdateColors();
        }
        // Properties    
        private GanttControl _ganttControl;
        /// <summary>
        /// Both cached ancestors stay null until first read through GanttChart or GanttControl.
        /// </summary>
        private GanttChart _ganttChart;

        public TimeScaleType TimeScaleType
        {
            get { return (TimeScaleType)base.GetValue(TimeScaleTypeProperty); }
            internal set { base.SetValue(TimeScaleTypeProperty, value); }
        }
        public double TimeBandWidth
        {
            get { return (double)base.GetValue(TimeBandWidthProperty); }
            set { base.SetValue(TimeBandWidthProperty, value); }
        }
        protected internal GanttChart GanttChart
        {
            get
            {

                // While the lookup finds nothing, the field stays null and the tree is searched
                // again on the next read.
                if (this._ganttChart == null)
                {
                    // The search starts from BaseItemsControl, so it gives nothing before the
                    // constructor has assigned that field.
                    this._ganttChart = VisualTreeHelpers.FindParentOfType<GanttChart>(this.BaseItemsControl);
                }
                return this._ganttChart;
            }
        }
        protected GanttControl GanttControl
        {
            get
            {

                if (this._ganttControl == null)
                {
                    this._ganttControl = VisualTreeHelpers.FindParentOfType<GanttControl>(this.BaseItemsControl);
                }
                return this._ganttControl;
            }
        }

        /// <summary>
        /// ViewStartTime and ViewEndTime are the visible window, bound in the constructor to the
        /// parent's StartTime and EndTime; they are distinct from this item's own StartTime and
        /// EndTime. The DateTime.Now default is evaluated once, when the static field is
        /// initialized.
        /// </summary>
        public static readonly DependencyProperty ViewStartTimeProperty = DependencyProperty.Register("ViewStartTime", typeof(DateTime), typeof(BaseGanttCharItem), new PropertyMetadata(System.DateTime.Now, new PropertyChangedCallback(BoundPropertyChangedCallback)));


        public static readonly DependencyProperty ViewEndTimeProperty = DependencyProperty.Register("ViewEndTime", typeof(DateTime), typeof(BaseGanttCharItem), new PropertyMetadata(System.DateTime.Now, new PropertyChangedCallback(BoundPropertyChangedCallback)));


        /// <summary>
        /// No change callback is registered, so setting this stroke triggers neither a redraw nor a
        /// colour refresh here.
        /// </summary>
        public static readonly DependencyProperty ResolvedBarStrokeProperty = DependencyProperty.Register("ResolvedBarStroke", typeof(Brush), typeof(BaseGanttCharItem), new PropertyMetadata(null));

        public static readonly DependencyProperty StartTimeProperty = DependencyProperty.Register("StartTime", typeof(DateTime), typeof(BaseGanttCharItem), new PropertyMetadata(System.DateTime.Now, new PropertyChangedCallback(BoundPropertyChangedCallback)));

        public static readonly DependencyProperty EndTimeProperty = DependencyProperty.Register("EndTime", typeof(DateTime), typeof(BaseGanttCharItem), new PropertyMetadata(System.DateTime.Now, new PropertyChangedCallback(BoundPropertyChangedCallback)));
        public DateTime EndTime
        {
            get { return (DateTime)GetValue(EndTimeProperty); }
            set { SetValue(EndTimeProperty, value); }
        }

        public DateTime ViewEndTime
        {
            get { return (DateTime)GetValue(ViewEndTimeProperty); }
            set { SetValue(ViewEndTimeProperty, value); }
        }

        public Brush ResolvedBarStroke
        {
            get { return (Brush)GetValue(ResolvedBarStrokeProperty); }
            set { SetValue(ResolvedBarStrokeProperty, value); }
        }

        public DateTime StartTime
        {
            get { return (DateTime)GetValue(StartTimeProperty); }
            set { SetValue(StartTimeProperty, value); }
        }

        public DateTime ViewStartTime
        {
            get { return (DateTime)GetValue(ViewStartTimeProperty); }
            set { SetValue(ViewStartTimeProperty, value); }
        }

        public Binding CustomColorBinding
        {
            get { return (Binding)GetValue(CustomColorBindingProperty); }
            set { SetValue(CustomColorBindingProperty, value); }
        }
        /// <summary>
        /// Bound to the parent's TaskItemBarStroke in the constructor; a change flips ColorsChanged
        /// so the colours are evaluated again.
        /// </summary>
        public static readonly DependencyProperty TaskItemBarStrokeProperty = DependencyProperty.Register("TaskItemBarStroke", typeof(Brush), typeof(BaseGanttCharItem), new PropertyMetadata(null, new PropertyChangedCallback(ToggleColorsChangedCallback)));

        public Brush TaskItemBarStroke
        {
            get { return (Brush)GetValue(TaskItemBarStrokeProperty); }
            set { SetValue(TaskItemBarStrokeProperty, value); }
        }

        // toggled to signal that the colours need to be evaluated again
        protected bool ColorsChanged
        {
            get { return (bool)GetValue(ColourChangedForcer); }
            set { SetValue(ColourChangedForcer, value); }
        }

        // the TaskItemBarStroke property has changed so the colours are evaluated again
        internal static void ToggleColorsChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            BaseGanttCharItem baseGanttChartItem = obj as BaseGanttCharItem;
            // Flipping rather than assigning true guarantees a real value change, which is what
            // makes the ColourChangedForcer callback run each time.
            baseGanttChartItem.ColorsChanged = !baseGanttChartItem.ColorsChanged;
        }



        /// <summary>
        /// Passed by subclasses to the work-unit calculation, so a schedule change moves and
        /// resizes the item.
        /// </summary>
        public static readonly DependencyProperty WorkTimeScheduleProperty = DependencyProperty.Register("WorkTimeSchedule", typeof(WorkTimeSchedule), typeof(BaseGanttCharItem), new PropertyMetadata(null, new PropertyChangedCallback(BoundPropertyChangedCallback)));
        public WorkTimeSchedule WorkTimeSchedule
        {
            get { return (WorkTimeSchedule)base.GetValue(WorkTimeScheduleProperty); }
            set { base.SetValue(WorkTimeScheduleProperty, value); }
        }


        // if any bound property has changed then could update the UI - will be overriden
        internal static void BoundPropertyChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            BaseGanttCharItem ganttChartItem = obj as BaseGanttCharItem;
            // Dispatching to a virtual method lets a subclass inspect args.Property and react to
            // specific properties.
            ganttChartItem.OnBoundPropertyChanged(args);
        }


        // the custom colour binding has changed so we update the DP to which the custom colour binding is aimed
        private static void UpdateColoursFromBinding(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            BaseGanttCharItem baseGanttChartItem = obj as BaseGanttCharItem;
            baseGanttChartItem.UpdateColorBinding();
        }


        /// <summary>
        /// Protected so subclasses can register it as the change callback of their own
        /// item-specific colour property; it does the same flip as ToggleColorsChangedCallback.
        /// </summary>
        protected static void ItemSpecificColorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BaseGanttCharItem baseGanttChartItem = d as BaseGanttCharItem;
            baseGanttChartItem.ColorsChanged = !baseGanttChartItem.ColorsChanged;
        }
        // Constructor    
        public BaseGanttCharItem(BaseGanttItemsControl parentItemsControl)
        {
            // Must be assigned before anything reads GanttChart or GanttControl, because both
            // lookups start from this control.
            BaseItemsControl = parentItemsControl;
            // Each binding uses the parent as its source. The parent's StartTime and EndTime feed
            // this item's ViewStartTime and ViewEndTime, and its RowHeight feeds Height.
            Binding binding = new Binding("TimeScaleType");
            binding.Source = parentItemsControl;
            base.SetBinding(BaseGanttCharItem.TimeScaleTypeProperty, binding);
            binding = new Binding("TimeBandWidth");
            binding.Source = parentItemsControl;
            base.SetBinding(BaseGanttCharItem.TimeBandWidthProperty, binding);
            binding = new Binding("StartTime");
            binding.Source = parentItemsControl;
            base.SetBinding(BaseGanttCharItem.ViewStartTimeProperty, binding);
            binding = new Binding("EndTime");
            binding.Source = parentItemsControl;
            base.SetBinding(BaseGanttCharItem.ViewEndTimeProperty, binding);
            binding = new Binding("RowHeight");
            binding.Source = parentItemsControl;
            base.SetBinding(BaseGanttCharItem.HeightProperty, binding);
            binding = new Binding("WorkTimeSchedule");
            binding.Source = parentItemsControl;
            base.SetBinding(BaseGanttCharItem.WorkTimeScheduleProperty, binding);
            binding = new Binding("TaskItemBarStroke");
            binding.Source = parentItemsControl;
            base.SetBinding(BaseGanttCharItem.TaskItemBarStrokeProperty, binding);
        }

        protected BaseGanttItemsControl BaseItemsControl;


        // if any bound property has changed then could update the UI
        protected virtual void OnBoundPropertyChanged(DependencyPropertyChangedEventArgs args)
        {
            // The default implementation ignores which property changed and always requests a full
            // UI update.
            OnUpdateUI();
        }


        // update the DP to which the custom colour binding is aimed
        protected void UpdateColorBinding()
        {
            // If the subclass has no data source yet, nothing is rebound and UpdateColors is not
            // called; a later call has to repeat this once data exists.
            object dataSource = this.GetDataSourceForColorBinding();
            if (dataSource != null)
            {
                Binding customColorBinding = this.CustomColorBinding;
                if (customColorBinding == null)
                {
                    // Without a custom binding, any earlier binding or value on the item-specific
                    // property is removed, so the property falls back to its default.
                    base.ClearValue(this.GetItemSpecificLookProperty());
                }
                else
                {
                    // Only Path and Converter are copied from CustomColorBinding. The source and
                    // converter parameter come from the subclass, and any other settings on the
                    // supplied binding are not carried over.
                    Binding binding2 = new Binding();
                    binding2.Source = dataSource;
                    binding2.Path = customColorBinding.Path;
                    binding2.Converter = customColorBinding.Converter;
                    binding2.ConverterParameter = this.GetConverterParamForColorBinding();
                    base.SetBinding(this.GetItemSpecificLookProperty(), binding2);
                }
                // Called explicitly, so colours are refreshed even when the rebinding produces no
                // property change and so fires no callback.
                this.UpdateColors();
            }
        }
        public abstract void OnUpdateUI();
    
        /// <summary>
        /// The dependency property that the rebuilt custom colour binding targets.
        /// </summary>
        protected abstract System.Windows.DependencyProperty GetItemSpecificLookProperty();
        protected abstract object GetDataSourceForColorBinding();
        protected abstract object GetConverterParamForColorBinding();
        protected abstract void UpdateColors();

        /// <summary>
        /// Clears the time and schedule bindings set by the constructor, leaving TimeBandWidth,
        /// Height and TaskItemBarStroke bound. A cleared value that differs from its default fires
        /// BoundPropertyChangedCallback.
        /// </summary>
        internal virtual void ClearBindings()
        {
            base.ClearValue(TimeScaleTypeProperty);
            base.ClearValue(ViewStartTimeProperty);
            base.ClearValue(ViewEndTimeProperty);
            base.ClearValue(WorkTimeScheduleProperty);
        }
    }
}
