/*
 * Serves as the abstract base for an element drawn in one row of the Gantt chart, kept in step
 * with the BaseGanttItemsControl that owns it. The constructor binds the time scale, band width,
 * visible range, row height, work schedule and bar stroke to that owner, so changes there reach
 * every item without explicit calls. A change to any of those timing values, or to the item's own
 * StartTime or EndTime, goes through OnBoundPropertyChanged to the subclass's OnUpdateUI. Stroke
 * and colour changes go through the private ColorsChanged flag into UpdateColors. Subclasses
 * supply the data source, the converter parameter and the target property used when a
 * CustomColorBinding is applied.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Prirador.SharePoint.GanttView.Controls.Utils;
using System.Windows.Controls.Primitives;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    /// <summary>
    /// Subclasses provide OnUpdateUI and UpdateColors; this base decides when they are called,
    /// based on property changes.
    /// </summary>
    public abstract class BaseGanttCharItem : ContentControl
    {
        /// <summary>
        /// Each property whose metadata names OnBoundPropertyChanged triggers OnUpdateUI on any
        /// change of value. The DateTime.Now defaults below are evaluated once, when these static
        /// fields are initialized, so all instances share that same default moment.
        /// </summary>
        public static readonly DependencyProperty TimeScaleTypeProperty =
            DependencyProperty.Register(
                "TimeScaleType",
                typeof(TimeScaleType),
                typeof(BaseGanttCharItem),
                new PropertyMetadata(TimeScaleType.Hours, OnBoundPropertyChanged));

        public static readonly DependencyProperty TimeBandWidthProperty =
            DependencyProperty.Register(
                "TimeBandWidth",
                typeof(double),
                typeof(BaseGanttCharItem),
                new PropertyMetadata(25.0, OnBoundPropertyChanged));

        /// <summary>
        /// Holds a template Binding: UpdateColorBinding copies only its Path and Converter into a
        /// new binding against the subclass's data source, so any Source or ConverterParameter set
        /// on it is not used.
        /// </summary>
        public static readonly DependencyProperty CustomColorBindingProperty =
            DependencyProperty.Register(
                "CustomColorBinding",
                typeof(Binding),
                typeof(BaseGanttCharItem),
                new PropertyMetadata(null, OnCustomColorBindingChanged));

        /// <summary>
        /// Private toggle whose only job is to raise a change. Flipping it always produces a
        /// different value, so OnColorsChanged fires every time: true becomes false and
        /// UpdateColors runs, and the next flip makes it true and it runs again. Its value carries
        /// no meaning.
        /// </summary>
        private static readonly DependencyProperty ColorsChangedProperty =
            DependencyProperty.Register(
                "ColorsChanged",
                typeof(bool),
                typeof(BaseGanttCharItem),
                new PropertyMetadata(true, OnColorsChanged));

        public static readonly DependencyProperty EndTimeProperty =
            DependencyProperty.Register(
                "EndTime",
                typeof(DateTime),
                typeof(BaseGanttCharItem),
                new PropertyMetadata(DateTime.Now, OnBoundPropertyChanged));

        /// <summary>
        /// Has no change callback, so setting it triggers neither OnUpdateUI nor UpdateColors.
        /// </summary>
        public static readonly DependencyProperty ResolvedBarStrokeProperty =
            DependencyProperty.Register(
                "ResolvedBarStroke",
                typeof(Brush),
                typeof(BaseGanttCharItem),
                new PropertyMetadata(null));

        public static readonly DependencyProperty StartTimeProperty =
            DependencyProperty.Register(
                "StartTime",
                typeof(DateTime),
                typeof(BaseGanttCharItem),
                new PropertyMetadata(DateTime.Now, OnBoundPropertyChanged));

        /// <summary>
        /// Bound in the constructor to the owner's TaskItemBarStroke; a change there reaches
        /// UpdateColors via OnStrokeChanged and the ColorsChanged toggle.
        /// </summary>
        public static readonly DependencyProperty TaskItemBarStrokeProperty =
            DependencyProperty.Register(
                "TaskItemBarStroke",
                typeof(Brush),
                typeof(BaseGanttCharItem),
                new PropertyMetadata(null, OnStrokeChanged));

        public static readonly DependencyProperty ViewEndTimeProperty =
            DependencyProperty.Register(
                "ViewEndTime",
                typeof(DateTime),
                typeof(BaseGanttCharItem),
                new PropertyMetadata(DateTime.Now, OnBoundPropertyChanged));

        public static readonly DependencyProperty ViewStartTimeProperty =
            DependencyProperty.Register(
                "ViewStartTime",
                typeof(DateTime),
                typeof(BaseGanttCharItem),
                new PropertyMetadata(DateTime.Now, OnBoundPropertyChanged));

        public static readonly DependencyProperty WorkTimeScheduleProperty =
            DependencyProperty.Register(
                "WorkTimeSchedule",
                typeof(WorkTimeSchedule),
                typeof(BaseGanttCharItem),
                new PropertyMetadata(null, OnBoundPropertyChanged));

        /// <summary>
        /// The owning rows control passed to the constructor. It is the binding source for the
        /// shared timing values and the starting point for the GanttChart and GanttControl lookups.
        /// </summary>
        private BaseGanttItemsControl m_baseGanttItemsControl;
        /// <summary>
        /// These two fields cache the ancestor lookups, filled on the first successful access
        /// through the properties below.
        /// </summary>
        private GanttControl m_ganttControl;
        private GanttChart m_ganttChart;

        /// <summary>
        /// Value passed as ConverterParameter when UpdateColorBinding rebuilds the custom colour
        /// binding.
        /// </summary>
        protected abstract object GetConverterParamForColorBinding();

        /// <summary>
        /// Source object for the rebuilt colour binding. Returning null makes UpdateColorBinding do
        /// nothing at all: it does not even clear the target property.
        /// </summary>
        protected abstract object GetDataSourceForColorBinding();

        /// <summary>
        /// Property that receives the custom colour binding, or is cleared when CustomColorBinding
        /// is null.
        /// </summary>
        protected abstract DependencyProperty GetItemSpecificLookProperty();

        /// <summary>
        /// Called from the virtual OnBoundPropertyChanged for each change of a property registered
        /// with the static OnBoundPropertyChanged callback.
        /// </summary>
        public abstract void OnUpdateUI();

        /// <summary>
        /// Called on every ColorsChanged flip and at the end of UpdateColorBinding.
        /// </summary>
        protected abstract void UpdateColors();

        /// <summary>
        /// Binds by name with the owner as the explicit Source, so these values do not depend on
        /// the item's DataContext. The owner's StartTime and EndTime feed ViewStartTime and
        /// ViewEndTime, not this item's own StartTime and EndTime. The owner's RowHeight drives the
        /// element Height.
        /// </summary>
        public BaseGanttCharItem(BaseGanttItemsControl parentGantt)
        {
            this.m_baseGanttItemsControl = parentGantt;
            // Each SetBinding evaluates at once. If the owner's value differs from the registered
            // default, the change callback fires here, so OnUpdateUI or UpdateColors can run
            // inside this base constructor, before the subclass constructor body.
            Binding b = new Binding("TimeScaleType");
            b.Source = parentGantt;
            base.SetBinding(BaseGanttCharItem.TimeScaleTypeProperty, b);
            b = new Binding("TimeBandWidth");
            b.Source = parentGantt;
            base.SetBinding(BaseGanttCharItem.TimeBandWidthProperty, b);
            b = new Binding("StartTime");
            b.Source = parentGantt;
            base.SetBinding(BaseGanttCharItem.ViewStartTimeProperty, b);
            b = new Binding("EndTime");
            b.Source = parentGantt;
            base.SetBinding(BaseGanttCharItem.ViewEndTimeProperty, b);
            b = new Binding("RowHeight");
            b.Source = parentGantt;
            base.SetBinding(BaseGanttCharItem.HeightProperty, b);
            b = new Binding("WorkTimeSchedule");
            b.Source = parentGantt;
            base.SetBinding(BaseGanttCharItem.WorkTimeScheduleProperty, b);
            b = new Binding("TaskItemBarStroke");
            b.Source = parentGantt;
            base.SetBinding(BaseGanttCharItem.TaskItemBarStrokeProperty, b);
        }

        /// <summary>
        /// Reached only through the ColorsChanged toggle.
        /// </summary>
        private static void OnColorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as BaseGanttCharItem).UpdateColors();
        }

        /// <summary>
        /// Flips ColorsChanged rather than setting it, so that each stroke change is a real value
        /// change and reaches UpdateColors.
        /// </summary>
        internal static void OnStrokeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BaseGanttCharItem item = d as BaseGanttCharItem;
            item.ColorsChanged = !item.ColorsChanged;
        }

        /// <summary>
        /// Static entry shared by all timing properties. It forwards to the virtual instance
        /// overload, where subclasses can tell properties apart by e.Property.
        /// </summary>
        internal static void OnBoundPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as BaseGanttCharItem).OnBoundPropertyChanged(e);
        }

        /// <summary>
        /// Removes the constructor's bindings for the time scale, the visible range and the work
        /// schedule, so these return to their registered defaults. The TimeBandWidth, Height and
        /// TaskItemBarStroke bindings are left in place. Subclasses can extend this method.
        /// </summary>
        internal virtual void ClearBindings()
        {
            base.ClearValue(BaseGanttCharItem.TimeScaleTypeProperty);
            base.ClearValue(BaseGanttCharItem.ViewStartTimeProperty);
            base.ClearValue(BaseGanttCharItem.ViewEndTimeProperty);
            base.ClearValue(BaseGanttCharItem.WorkTimeScheduleProperty);
        }

        /// <summary>
        /// Reapplies the colour binding whenever a template Binding is assigned, including null.
        /// </summary>
        private static void OnCustomColorBindingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BaseGanttCharItem)d).UpdateColorBinding();
        }

        /// <summary>
        /// Change callback that subclasses can put in the metadata of their own colour properties,
        /// so those changes reach UpdateColors through the same toggle.
        /// </summary>
        protected static void ItemSpecificColorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BaseGanttCharItem item = d as BaseGanttCharItem;
            item.ColorsChanged = !item.ColorsChanged;
        }

        /// <summary>
        /// By default any bound property triggers a full OnUpdateUI; overrides receive the changed
        /// property in e.
        /// </summary>
        protected virtual void OnBoundPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            this.OnUpdateUI();
        }

        /// <summary>
        /// Builds a fresh Binding on every call. Path and Converter come from the template, the
        /// source from GetDataSourceForColorBinding and the parameter from
        /// GetConverterParamForColorBinding. While the data source is null, the look property keeps
        /// whatever binding or value it had.
        /// </summary>
        protected void UpdateColorBinding()
        {
            object dataSourceForColorBinding = this.GetDataSourceForColorBinding();
            if (dataSourceForColorBinding != null)
            {
                Binding customColorBinding = this.CustomColorBinding;
                if (customColorBinding == null)
                {
                    // With no template, the item-specific property loses any earlier custom
                    // binding and falls back to its non-local value.
                    base.ClearValue(this.GetItemSpecificLookProperty());
                }
                else
                {
                    Binding b = new Binding();
                    b.Source = dataSourceForColorBinding;
                    b.Path = customColorBinding.Path;
                    b.Converter = customColorBinding.Converter;
                    b.ConverterParameter = this.GetConverterParamForColorBinding();
                    base.SetBinding(this.GetItemSpecificLookProperty(), b);
                }
                // Refreshes the colours after either branch, so the result does not depend on the
                // target property having a change callback.
                this.UpdateColors();
            }
        }

        public TimeScaleType TimeScaleType
        {
            get
            {
                return (TimeScaleType)base.GetValue(BaseGanttCharItem.TimeScaleTypeProperty);
            }
            // Only code in this assembly can set it. It normally follows the owner through the
            // constructor's binding, and assigning it directly replaces that binding.
            internal set
            {
                base.SetValue(BaseGanttCharItem.TimeScaleTypeProperty, value);
            }
        }

        public double TimeBandWidth
        {
            get
            {
                return (double)base.GetValue(BaseGanttCharItem.TimeBandWidthProperty);
            }
            set
            {
                base.SetValue(BaseGanttCharItem.TimeBandWidthProperty, value);
            }
        }

        protected bool ColorsChanged
        {
            get
            {
                return (bool)base.GetValue(BaseGanttCharItem.ColorsChangedProperty);
            }
            set
            {
                base.SetValue(BaseGanttCharItem.ColorsChangedProperty, value);
            }
        }

        public Binding CustomColorBinding
        {
            get
            {
                return (Binding)base.GetValue(BaseGanttCharItem.CustomColorBindingProperty);
            }
            set
            {
                base.SetValue(BaseGanttCharItem.CustomColorBindingProperty, value);
            }
        }

        public DateTime EndTime
        {
            get
            {
                return (DateTime)base.GetValue(BaseGanttCharItem.EndTimeProperty);
            }
            set
            {
                base.SetValue(BaseGanttCharItem.EndTimeProperty, value);
            }
        }

        /// <summary>
        /// Resolved lazily from the owner rather than from this item, and cached once found. While
        /// no GanttChart ancestor is found, the lookup repeats on every access.
        /// </summary>
        protected internal GanttChart GanttChart
        {
            get
            {
                if (this.m_ganttChart == null)
                {
                    this.m_ganttChart = this.m_baseGanttItemsControl.FindVisualParentInTreeHierarchy<GanttChart>();
                }
                return this.m_ganttChart;
            }
        }

        /// <summary>
        /// Same lazy, cached lookup, this time for the GanttControl ancestor of the owner.
        /// </summary>
        protected GanttControl GanttControl
        {
            get
            {
                if (this.m_ganttControl == null)
                {
                    this.m_ganttControl = this.m_baseGanttItemsControl.FindVisualParentInTreeHierarchy<GanttControl>();
                }
                return this.m_ganttControl;
            }
        }

        public Brush ResolvedBarStroke
        {
            get
            {
                return (Brush)base.GetValue(BaseGanttCharItem.ResolvedBarStrokeProperty);
            }
            set
            {
                base.SetValue(BaseGanttCharItem.ResolvedBarStrokeProperty, value);
            }
        }

        /// <summary>
        /// The item's own start, which this class does not bind; any change runs OnUpdateUI just
        /// like the view range does.
        /// </summary>
        public DateTime StartTime
        {
            get
            {
                return (DateTime)base.GetValue(BaseGanttCharItem.StartTimeProperty);
            }
            set
            {
                base.SetValue(BaseGanttCharItem.StartTimeProperty, value);
            }
        }

        public Brush TaskItemBarStroke
        {
            get
            {
                return (Brush)base.GetValue(BaseGanttCharItem.TaskItemBarStrokeProperty);
            }
            set
            {
                base.SetValue(BaseGanttCharItem.TaskItemBarStrokeProperty, value);
            }
        }

        /// <summary>
        /// Bound to the owner's EndTime in the constructor; assigning it directly replaces that
        /// binding.
        /// </summary>
        public DateTime ViewEndTime
        {
            get
            {
                return (DateTime)base.GetValue(BaseGanttCharItem.ViewEndTimeProperty);
            }
            set
            {
                base.SetValue(BaseGanttCharItem.ViewEndTimeProperty, value);
            }
        }

        public DateTime ViewStartTime
        {
            get
            {
                return (DateTime)base.GetValue(BaseGanttCharItem.ViewStartTimeProperty);
            }
            set
            {
                base.SetValue(BaseGanttCharItem.ViewStartTimeProperty, value);
            }
        }

        public WorkTimeSchedule WorkTimeSchedule
        {
            get
            {
                return (WorkTimeSchedule)base.GetValue(BaseGanttCharItem.WorkTimeScheduleProperty);
            }
            set
            {
                base.SetValue(BaseGanttCharItem.WorkTimeScheduleProperty, value);
            }
        }
    }
}
