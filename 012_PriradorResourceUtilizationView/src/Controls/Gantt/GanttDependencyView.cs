/*
 * Shows one dependency between two tasks as a framework element. Its StartTime and EndTime are the
 * task times that the dependency type links, and its row indices come from the task view
 * collection. The constructor looks up both task views, computes the times, subscribes to changes
 * on the dependency and both tasks, and binds visibility and the work time schedule to its own
 * properties. Each later change runs UpdateTimesFromDependency or Update_Visibility again, so
 * times and visibility follow the model while the view is loaded.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Windows.Data;
using System.Resources;
using Prirador.ResourceUtilization.View.Controls.Gantt.Data;
using Prirador.ResourceUtilization.View.Controls.Utils;

namespace Prirador.ResourceUtilization.View.Controls.Gantt {
	public class GanttDependencyView : FrameworkElement {
		private GanttTaskViewCollection _taskViewCollection;
		private GanttTaskViewCollection TaskViewCollection {
			get { return _taskViewCollection; }
			set { _taskViewCollection = value; }
		}

		/// <summary>
		/// Set by a binding to EndTaskView.IsVisible in the constructor, and each change runs
		/// Update_Visibility again.
		/// </summary>
		internal static readonly DependencyProperty ToVisibilityProperty = DependencyProperty.Register("ToVisibility",
																									typeof (Visibility),
																									typeof (
																										GanttDependencyView
																										),
																									new PropertyMetadata(
																										Visibility.
																											Visible,
																										ToAndFromVisibility_Changed));

		/// <summary>
		/// Set by a binding to StartTaskView.IsVisible in the constructor, and each change runs
		/// Update_Visibility again.
		/// </summary>
		internal static readonly DependencyProperty FromVisibilityProperty =
			DependencyProperty.Register("FromVisibility",
										typeof (Visibility),
										typeof (GanttDependencyView),
										new PropertyMetadata(Visibility.Visible, ToAndFromVisibility_Changed));

		private Dependency _dependency;
		private Task _endTask;
		private GanttTaskView _endTaskView;

		public GanttDependencyView(Dependency dependency, GanttTaskViewCollection taskViewCollection, GanttControl ganttControl)
        {
			Dependency = dependency;
			StartTask = dependency.From;
			EndTask = dependency.To;
			// Both task views are looked up before the bindings below are created, because those
			// bindings read the IsVisible paths of these views.
			StartTaskView = taskViewCollection[StartTask];
			EndTaskView = taskViewCollection[EndTask];
			TaskViewCollection = taskViewCollection;
			// Computes the times up front so that StartTime and EndTime are filled before the view
			// is loaded or any change event arrives.
			UpdateTimesFromDependency();
			// Handlers are removed when the view is unloaded and added again when it is loaded.
			SubscribeToDependency();
			// Times are computed again on load because task changes made while the view was
			// unloaded had no handler to catch them.
			Loaded += (s, e) => { SubscribeToDependency(); UpdateTimesFromDependency(); };
			Unloaded += (s, e) => UnsubscribeFromDependency();
			GanttControl = ganttControl;
			// The self-relative bindings resolve against this element's own properties, so
			// StartTaskView, EndTaskView and GanttControl are assigned before these bindings are
			// created.
			var startIsVisBinding = new Binding("StartTaskView.IsVisible");
			startIsVisBinding.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
			SetBinding(FromVisibilityProperty, startIsVisBinding);
			var endIsVisBinding = new Binding("EndTaskView.IsVisible");
			endIsVisBinding.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
			SetBinding(ToVisibilityProperty, endIsVisBinding);
			var workTimeScheduleBinding = new Binding("GanttControl.WorkTimeSchedule");
			workTimeScheduleBinding.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
			SetBinding(WorkTimeScheduleProperty, workTimeScheduleBinding);
			// Visibility is computed directly here because the dependency line visibility is read
			// on demand rather than bound, and the callbacks run only when a bound value changes.
			Update_Visibility ();
		}

		void Dependency_PropertyChanged(object sender, PropertyChangedEventArgs e) {
			UpdateTimesFromDependency();
		}

		private bool _subscribed;

		/// <summary>
		/// The _subscribed flag stops a second subscription: the constructor subscribes and Loaded
		/// subscribes again, so without the flag each event would reach the handlers twice.
		/// </summary>
		private void SubscribeToDependency() {
			if (_subscribed) {
				return;
			}
			_subscribed = true;
			Dependency.PropertyChanged += Dependency_PropertyChanged;
			Dependency.From.PropertyChanged += TaskTimeChanged;
			Dependency.To.PropertyChanged += TaskTimeChanged;
		}

		/// <summary>
		/// Detaching on unload removes the handlers that the dependency and both tasks hold on this
		/// view.
		/// </summary>
		private void UnsubscribeFromDependency() {
			if (!_subscribed) {
				return;
			}
			_subscribed = false;
			Dependency.PropertyChanged -= Dependency_PropertyChanged;
			Dependency.From.PropertyChanged -= TaskTimeChanged;
			Dependency.To.PropertyChanged -= TaskTimeChanged;
		}

		public static readonly DependencyProperty WorkTimeScheduleProperty = DependencyProperty.Register("WorkTimeSchedule", typeof (WorkTimeSchedule), typeof (GanttDependencyView), new PropertyMetadata(null, WorkTimeSchedule_Changed));

		private WorkTimeSchedule WorkTimeSchedule
		{
			get { return (WorkTimeSchedule) GetValue(WorkTimeScheduleProperty); }
			set { SetValue(WorkTimeScheduleProperty, value); }
		}
		private static void WorkTimeSchedule_Changed(DependencyObject s, DependencyPropertyChangedEventArgs e) {
			var gdv = (GanttDependencyView) s;
			gdv.UpdateTimesFromDependency();
		}

		/// <summary>
		/// Chooses which task edge each end of the line attaches to. For example, StartToFinish
		/// takes From.StartTime and To.EndTime, and any type not listed uses From.EndTime and
		/// To.StartTime.
		/// </summary>
		private void UpdateTimesFromDependency()
		{
			switch (Dependency.Type)
			{
				case DependencyType.StartToStart:
					StartTime = Dependency.From.StartTime;
					EndTime = Dependency.To.StartTime;
					break;
				case DependencyType.FinishToFinish:
					StartTime = Dependency.From.EndTime;
					EndTime = Dependency.To.EndTime;
					break;
				case DependencyType.StartToFinish:
					StartTime = Dependency.From.StartTime;
					EndTime = Dependency.To.EndTime;
					break;
				default:
					StartTime = Dependency.From.EndTime;
					EndTime = Dependency.To.StartTime;
					break;
			}
		}

		/// <summary>
		/// Only StartTime and EndTime changes affect the line, so other task property changes skip
		/// the recompute.
		/// </summary>
		private void TaskTimeChanged(object sender, PropertyChangedEventArgs e)
		{
			if ((e.PropertyName == "StartTime") || (e.PropertyName == "EndTime"))
			{
				UpdateTimesFromDependency();
			}
		}

		public static readonly DependencyProperty EndTimeProperty = DependencyProperty.Register("EndTime",
																								typeof (DateTime),
																								typeof (GanttDependencyView),
																								new PropertyMetadata(
																									DateTime.Now));


		public static readonly DependencyProperty StartTimeProperty = DependencyProperty.Register("StartTime",
																									typeof (DateTime),
																									typeof (
																										GanttDependencyView
																										),
																									new PropertyMetadata(
																										DateTime.Now));
		private static void ToAndFromVisibility_Changed(DependencyObject s, DependencyPropertyChangedEventArgs e) {
			var gdv = (GanttDependencyView) s;
			gdv.Update_Visibility ();
		}
		/// <summary>
		/// The line shows only when the dependency line visibility and both task views are Visible.
		/// Any other value collapses it, which removes it from layout.
		/// </summary>
		private void Update_Visibility() {
			if ((DependencyVisibility == Visibility.Visible) && (ToVisibility == Visibility.Visible) &&
				(FromVisibility == Visibility.Visible)) {
				Visibility = Visibility.Visible;
			}
			else {
				Visibility = Visibility.Collapsed;
			}
		}
		/// <summary>
		/// When the control supplies a DependencyLineVisibilityBinding, it is evaluated against the
		/// Dependency through a BindingValue that is disposed after its value is read. Without such
		/// a binding, the line counts as Visible.
		/// </summary>
		private Visibility DependencyVisibility {
			get {
				if (GanttControl.DependencyLineVisibilityBinding == null) {
					return Visibility.Visible;
				}
				using (var visibility =
					new BindingValue<Visibility>(Dependency, GanttControl.DependencyLineVisibilityBinding,
																  BindingMode.OneWay)) {
					return visibility.Value;
				}
			}
		}
		private Visibility FromVisibility {
			get { return (Visibility) GetValue(FromVisibilityProperty); }
			set { SetValue(FromVisibilityProperty, value); }
		}
		private Visibility ToVisibility {
			get { return (Visibility) GetValue(ToVisibilityProperty); }
			set { SetValue(ToVisibilityProperty, value); }
		}

		/// <summary>
		/// Assigned in the constructor before the WorkTimeSchedule binding is created, and read by
		/// that binding and by DependencyVisibility.
		/// </summary>
		public GanttControl GanttControl { get; private set; }

		public Dependency Dependency {
			get { return _dependency; }
			set { _dependency = value; }
		}

		public Task EndTask {
			get { return _endTask; }
			set { _endTask = value; }
		}

		public GanttTaskView EndTaskView {
			get { return _endTaskView; }
			set { _endTaskView = value; }
		}

		/// <summary>
		/// Gives the end task's position among the visible task rows, taken from the collection's
		/// VisibleIndexOf.
		/// </summary>
		public int EndItemIndex {
			get { return TaskViewCollection.VisibleIndexOf(EndTaskView); }
		}

		public DateTime EndTime {
			get { return (DateTime) GetValue(EndTimeProperty); }
			set { SetValue(EndTimeProperty, value); }
		}

		public Task StartTask { get; private set; }

		public GanttTaskView StartTaskView { get; private set; }

		public int StartItemIndex {
			get { return TaskViewCollection.VisibleIndexOf(StartTaskView); }
		}

		public DateTime StartTime {
			get { return (DateTime) GetValue(StartTimeProperty); }
			set { SetValue(StartTimeProperty, value); }
		}


		/// <summary>
		/// Gives the row gap from the start task to the end task. For example, a start at visible
		/// index 2 and an end at index 5 give 3. A negative value means the end task has the lower
		/// visible index.
		/// </summary>
		public int VerticalDistanceBetweenStartAndEnd {
			get { return EndItemIndex - StartItemIndex; }
		}

		public override string ToString() {
			return (string.Format("View Of: {0}", Dependency));
		}
	}

}
