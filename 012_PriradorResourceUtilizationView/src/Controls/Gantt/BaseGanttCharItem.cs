/*
 * BaseGanttCharItem is the abstract base for an element on a Gantt row. Its constructor binds the
 * time scale, band width, visible range, row height, schedule and bar stroke to the owning items
 * control, and a change in most of these values calls OnUpdateUI. Colour refreshes go through the
 * private bool ColorsChanged, which is flipped rather than set, so each flip triggers
 * ColorsChanged_Changed and then the subclass's UpdateColors. CustomColorBinding acts as a
 * template: its path and converter are re-applied against the data source the subclass supplies,
 * targeting the subclass's look property. TimelineViewport moves a start time by pixel pans and
 * notifies its handlers when the start, truncated to the scale, changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Prirador.ResourceUtilization.View.Controls.Converters;
using Prirador.ResourceUtilization.View.Controls.Utils;

namespace Prirador.ResourceUtilization.View.Controls.Gantt
{
	public abstract class BaseGanttCharItem : ContentControl
	{
		public static readonly DependencyProperty TimeScaleTypeProperty = DependencyProperty.Register("TimeScaleType", typeof(TimeScaleType), typeof(BaseGanttCharItem), new PropertyMetadata(TimeScaleType.Hours, HandleBoundPropertyChanged));
		public static readonly DependencyProperty TimeBandWidthProperty = DependencyProperty.Register("TimeBandWidth", typeof(double), typeof(BaseGanttCharItem), new PropertyMetadata(25.0, HandleBoundPropertyChanged));
		public static readonly DependencyProperty CustomColorBindingProperty = DependencyProperty.Register("CustomColorBinding", typeof(Binding), typeof(BaseGanttCharItem), new PropertyMetadata(null, CustomColorBinding_Changed));
		/// <summary>
		/// A bool whose value carries no meaning. Each change toggles it, so every request is a
		/// real value change that reliably fires its callback, which assigning the same value again
		/// would not do.
		/// </summary>
		private static readonly DependencyProperty ColorsChangedProperty = DependencyProperty.Register("ColorsChanged", typeof(bool), typeof(BaseGanttCharItem), new PropertyMetadata(true, ColorsChanged_Changed));
		/// <summary>
		/// DateTime.Now in these defaults is evaluated once, when the metadata is created at type
		/// initialization, not for each instance.
		/// </summary>
		public static readonly DependencyProperty EndTimeProperty = DependencyProperty.Register("EndTime", typeof(DateTime), typeof(BaseGanttCharItem), new PropertyMetadata(DateTime.Now, HandleBoundPropertyChanged));
		public static readonly DependencyProperty ResolvedBarStrokeProperty = DependencyProperty.Register("ResolvedBarStroke", typeof(Brush), typeof(BaseGanttCharItem), new PropertyMetadata(null));
		public static readonly DependencyProperty StartTimeProperty = DependencyProperty.Register("StartTime", typeof(DateTime), typeof(BaseGanttCharItem), new PropertyMetadata(DateTime.Now, HandleBoundPropertyChanged));
		/// <summary>
		/// A change of stroke only toggles ColorsChanged and does not trigger OnUpdateUI.
		/// </summary>
		public static readonly DependencyProperty TaskItemBarStrokeProperty = DependencyProperty.Register("TaskItemBarStroke", typeof(Brush), typeof(BaseGanttCharItem), new PropertyMetadata(null, ToggleColorsChanged));
		public static readonly DependencyProperty ViewEndTimeProperty = DependencyProperty.Register("ViewEndTime", typeof(DateTime), typeof(BaseGanttCharItem), new PropertyMetadata(DateTime.Now, HandleBoundPropertyChanged));
		public static readonly DependencyProperty ViewStartTimeProperty = DependencyProperty.Register("ViewStartTime", typeof(DateTime), typeof(BaseGanttCharItem), new PropertyMetadata(DateTime.Now, HandleBoundPropertyChanged));
		public static readonly DependencyProperty WorkTimeScheduleProperty = DependencyProperty.Register("WorkTimeSchedule", typeof(WorkTimeSchedule), typeof(BaseGanttCharItem), new PropertyMetadata(null, HandleBoundPropertyChanged));

		protected BaseGanttItemsControl BaseItemsControl;
		/// <summary>
		/// The View* properties follow the control's StartTime and EndTime, while the item's own
		/// StartTime and EndTime are left for the caller to set. Height tracks the control's
		/// RowHeight.
		/// </summary>
		public BaseGanttCharItem(BaseGanttItemsControl itemsControl)
		{
			BaseItemsControl = itemsControl;

			SetBinding(TimeScaleTypeProperty, new Binding("TimeScaleType") { Source = itemsControl });
			SetBinding(TimeBandWidthProperty, new Binding("TimeBandWidth") { Source = itemsControl });
			SetBinding(ViewStartTimeProperty, new Binding("StartTime") { Source = itemsControl });
			SetBinding(ViewEndTimeProperty, new Binding("EndTime") { Source = itemsControl });
			SetBinding(HeightProperty, new Binding("RowHeight") { Source = itemsControl });
			SetBinding(WorkTimeScheduleProperty, new Binding("WorkTimeSchedule") { Source = itemsControl });
			SetBinding(TaskItemBarStrokeProperty, new Binding("TaskItemBarStroke") { Source = itemsControl });
		}

		/// <summary>
		/// Registered only on this type's properties, so d is always a BaseGanttCharItem here.
		/// </summary>
		internal static void HandleBoundPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var gci = d as BaseGanttCharItem;
			gci.OnBoundPropertyChanged(e);
		}

		internal static void ToggleColorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var gci = d as BaseGanttCharItem;
			gci.ColorsChanged = !gci.ColorsChanged;
		}

		/// <summary>
		/// ClearValue drops the constructor's bindings for these four properties only. The band
		/// width, height and bar stroke stay bound to the items control.
		/// </summary>
		internal virtual void ClearBindings()
		{
			ClearValue(TimeScaleTypeProperty);
			ClearValue(ViewStartTimeProperty);
			ClearValue(ViewEndTimeProperty);
			ClearValue(WorkTimeScheduleProperty);
		}

		private static void CustomColorBinding_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((BaseGanttCharItem)d).UpdateColorBinding();
		}

		/// <summary>
		/// Intended for subclasses to use as the change callback of their item-specific look
		/// properties, and toggles in the same way as ToggleColorsChanged.
		/// </summary>
		protected static void ItemSpecificColorsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var gci = d as BaseGanttCharItem;
			gci.ColorsChanged = !gci.ColorsChanged;
		}

		protected virtual void OnBoundPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			OnUpdateUI();
		}

		/// <summary>
		/// Does nothing until the subclass supplies a data source. A null CustomColorBinding clears
		/// the look property. Otherwise a new binding copies only Path and Converter, takes its
		/// source and converter parameter from the subclass, and is applied before colours are
		/// recomputed directly.
		/// </summary>
		protected void UpdateColorBinding()
		{
			object dataSource = GetDataSourceForColorBinding();
			if (dataSource != null)
			{
				Binding sourceBinding = CustomColorBinding;
				if (sourceBinding == null)
				{
					ClearValue(GetItemSpecificLookProperty());
				}
				else
				{
					var newBinding = new Binding();
					newBinding.Source = dataSource;
					newBinding.Path = sourceBinding.Path;
					newBinding.Converter = sourceBinding.Converter;
					newBinding.ConverterParameter = GetConverterParamForColorBinding();
					SetBinding(GetItemSpecificLookProperty(), newBinding);
				}
				UpdateColors();
			}
		}

		protected abstract object GetConverterParamForColorBinding();
		protected abstract object GetDataSourceForColorBinding();
		protected abstract DependencyProperty GetItemSpecificLookProperty();

		public TimeScaleType TimeScaleType
		{
			get { return (TimeScaleType)GetValue(TimeScaleTypeProperty); }
			internal set { SetValue(TimeScaleTypeProperty, value); }
		}

		public double TimeBandWidth
		{
			get { return (double)GetValue(TimeBandWidthProperty); }
			set { SetValue(TimeBandWidthProperty, value); }
		}

		public Binding CustomColorBinding
		{
			get { return (Binding)GetValue(CustomColorBindingProperty); }
			set { SetValue(CustomColorBindingProperty, value); }
		}

		protected bool ColorsChanged
		{
			get { return (bool)GetValue(ColorsChangedProperty); }
			set { SetValue(ColorsChangedProperty, value); }
		}

		public DateTime EndTime
		{
			get { return (DateTime)GetValue(EndTimeProperty); }
			set { SetValue(EndTimeProperty, value); }
		}

		/// <summary>
		/// The ancestor is looked up lazily and cached. A null result is not cached, so a later
		/// access searches again.
		/// </summary>
		protected internal GanttChart GanttChart
		{
			get { return _ganttChart ?? (_ganttChart = AncestorLocator.ParentOfType<GanttChart>(BaseItemsControl)); }
		}

		protected GanttControl GanttControl
		{
			get { return _ganttControl ?? (_ganttControl = AncestorLocator.ParentOfType<GanttControl>(BaseItemsControl)); }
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

		public Brush TaskItemBarStroke
		{
			get { return (Brush)GetValue(TaskItemBarStrokeProperty); }
			set { SetValue(TaskItemBarStrokeProperty, value); }
		}

		public DateTime ViewEndTime
		{
			get { return (DateTime)GetValue(ViewEndTimeProperty); }
			set { SetValue(ViewEndTimeProperty, value); }
		}

		public DateTime ViewStartTime
		{
			get { return (DateTime)GetValue(ViewStartTimeProperty); }
			set { SetValue(ViewStartTimeProperty, value); }
		}

		public WorkTimeSchedule WorkTimeSchedule
		{
			get { return (WorkTimeSchedule)GetValue(WorkTimeScheduleProperty); }
			set { SetValue(WorkTimeScheduleProperty, value); }
		}
		private GanttControl _ganttControl;
		private GanttChart _ganttChart;
		public abstract void OnUpdateUI();
		protected abstract void UpdateColors();

		private static void ColorsChanged_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var gci = d as BaseGanttCharItem;
			gci.UpdateColors();
		}
	}

	internal class TimelineViewport
	{
		private EventHandler _changed;

		/// <summary>
		/// Start and end both begin at startTime, so the first pan compares against that value.
		/// </summary>
		public TimelineViewport(DateTime startTime, TimeScaleType timeScaleType, double timeBandWidth)
		{
			SetStartTime(startTime);
			SetEndTime(startTime);
			SetTimeScaleType(timeScaleType);
			SetTimeBandWidth(timeBandWidth);
		}

		private double TimeBandWidth { get; set; }

		private TimeScaleType TimeScaleType { get; set; }

		private DateTime StartTime { get; set; }

		private DateTime EndTime { get; set; }

		private double GetTimeBandWidth()
		{
			return TimeBandWidth;
		}

		private void SetTimeScaleType(TimeScaleType value)
		{
			TimeScaleType = value;
		}

		private void SetStartTime(DateTime value)
		{
			StartTime = value;
		}

		private void SetTimeBandWidth(double value)
		{
			TimeBandWidth = value;
		}

		/// <summary>
		/// Maintains the handler list by hand with Delegate.Combine, and RemoveChangedHandler
		/// undoes this with Delegate.Remove.
		/// </summary>
		public void AddChangedHandler(EventHandler value)
		{
			_changed = (EventHandler)Delegate.Combine(_changed, value);
		}

		private TimeScaleType GetTimeScaleType()
		{
			return TimeScaleType;
		}

		public void SetEndTime(DateTime value)
		{
			EndTime = value;
		}

		/// <summary>
		/// pixel / band width gives a count of scale units; for example, 50 px at width 25 is 2.0
		/// units, converted to a TimeSpan for the current scale. StartTime keeps the untruncated
		/// sum, so small pans accumulate until the truncated value crosses a boundary. The handlers
		/// run only when that truncated value differs from the stored end time, and a negative
		/// pixel count moves backwards.
		/// </summary>
		public void Pan(double pixel)
		{
			TimeSpan span = TimeScaleCalculator.ConvertScaleToTimeSpan(GetTimeScaleType(), pixel / GetTimeBandWidth());
			SetStartTime(GetStartTime() + span);
			DateTime value = ViewStartTimeConverter.TruncateToScale(GetStartTime(), GetTimeScaleType());
			if (value != GetEndTime())
			{
				SetEndTime(value);
				if (_changed != null)
				{
					_changed(this, EventArgs.Empty);
				}
			}
		}

		public void RemoveChangedHandler(EventHandler value)
		{
			_changed = (EventHandler)Delegate.Remove(_changed, value);
		}

		private DateTime GetStartTime()
		{
			return StartTime;
		}

		public DateTime GetEndTime()
		{
			return EndTime;
		}

	}
}
