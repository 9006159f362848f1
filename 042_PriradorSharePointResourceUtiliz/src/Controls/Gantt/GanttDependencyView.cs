/*
 * Tracks one dependency between two tasks in a Gantt chart and exposes the values needed to place
 * its line. StartTime and EndTime are chosen from the two tasks' times according to the dependency
 * type. They are recomputed whenever the dependency, either task's StartTime or EndTime, or the
 * bound work-time schedule changes. The element's Visibility is Visible only while both task views
 * and an optional per-dependency binding on the GanttControl all give Visible. Its row positions
 * and vertical distance come from the shared GanttTaskViewCollection, counting visible rows.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;
using System.Windows.Controls;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    public class GanttDependencyView : FrameworkElement
    {
        #region Private Variables
        /// <summary>
        /// Kept to look up the visible row index of each end task.
        /// </summary>
        private GanttTaskViewCollection _ganttTaskViews;
        private Dependency _dependency;
        private Task _startTask;
        private GanttTaskView _startTaskView;
        private GanttControl _ganttOwner;
        private Task _endTask;
        private GanttTaskView _endTaskView;
        #endregion

        #region Constructors
        /// <summary>
        /// Both tasks must be present in ganttTaskViews, because the indexer is used before
        /// anything else. The handlers on the dependency and both tasks are removed when the view
        /// is unloaded and added again when it is loaded.
        /// </summary>
        public GanttDependencyView(Dependency dependency, GanttTaskViewCollection ganttTaskViews, GanttControl ganttControl)
        {
            Dependency = dependency;
            StartTask = dependency.From;
            EndTask = dependency.To;
            // Both views are found through the collection's indexer, keyed by the task.
            StartTaskView = ganttTaskViews[StartTask];
            EndTaskView = ganttTaskViews[EndTask];
            _ganttTaskViews = ganttTaskViews;

            // The times are computed at once so the view has valid values before any change event
            // arrives.
            SetStartEndTimes();

            SubscribeToDependency();
            // Task changes made while the view was unloaded were not observed, so loading
            // subscribes again and recomputes the times.
            this.Loaded += (s, e) => { SubscribeToDependency(); SetStartEndTimes(); };
            this.Unloaded += (s, e) => UnsubscribeFromDependency();

            // This must be set before the bindings below. The WorkTimeSchedule binding's path runs
            // through this plain property, which raises no change notification, and a visibility
            // callback fired by a binding reads GanttControl.DependencyLineVisibilityBinding.
            this.GanttControl = ganttControl;

            // The source is the view itself, so the path is resolved through its own StartTaskView
            // and EndTaskView properties.
            Binding bindingIsVisible1 = new Binding("StartTaskView.IsVisible");
            bindingIsVisible1.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
            this.SetBinding(FromVisibilityProperty, bindingIsVisible1);

            Binding bindingIsVisible2 = new Binding("EndTaskView.IsVisible");
            bindingIsVisible2.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
            this.SetBinding(ToVisibilityProperty, bindingIsVisible2);

            Binding bindingTimeSchedule = new Binding("GanttControl.WorkTimeSchedule");
            bindingTimeSchedule.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
            this.SetBinding(WorkTimeScheduleProperty, bindingTimeSchedule);

            // DependencyVisibility is not a dependency property, and the callbacks fire only when
            // a value changes, so the first result is computed here.
            UpdateVisibility();
        }
        #endregion

        #region StartTime
        public DateTime StartTime
        {
            get { return (DateTime)GetValue(StartTimeProperty); }
            set { SetValue(StartTimeProperty, value); }
        }
        /// <summary>
        /// DateTime.Now is evaluated once, when the property is registered, so the default is the
        /// time the type was initialised.
        /// </summary>
        public static readonly DependencyProperty StartTimeProperty =
            DependencyProperty.Register("StartTime", typeof(DateTime), typeof(GanttDependencyView), new PropertyMetadata(DateTime.Now));
        #endregion

        #region EndTime
        public DateTime EndTime
        {
            get { return (DateTime)GetValue(EndTimeProperty); }
            set { SetValue(EndTimeProperty, value); }
        }
        public static readonly DependencyProperty EndTimeProperty =
            DependencyProperty.Register("EndTime", typeof(DateTime), typeof(GanttDependencyView), new PropertyMetadata(DateTime.Now));
        #endregion

        #region ToVisibility
        /// <summary>
        /// These two properties exist only as binding targets; any change re-evaluates the combined
        /// visibility.
        /// </summary>
        internal static readonly DependencyProperty ToVisibilityProperty =
            DependencyProperty.Register("ToVisibility", typeof(Visibility), typeof(GanttDependencyView), new PropertyMetadata(Visibility.Visible, new PropertyChangedCallback(OnVisibilityChanged)));
        private Visibility ToVisibility
        {
            get { return (Visibility)GetValue(ToVisibilityProperty); }
            set
            {
                SetValue(ToVisibilityProperty, value);
            }
        }
        #endregion

        #region FromVisibility
        internal static readonly DependencyProperty FromVisibilityProperty =
            DependencyProperty.Register("FromVisibility", typeof(Visibility), typeof(GanttDependencyView), new PropertyMetadata(Visibility.Visible, new PropertyChangedCallback(OnVisibilityChanged)));
        private Visibility FromVisibility
        {
            get { return (Visibility)GetValue(FromVisibilityProperty); }
            set 
            {
                SetValue(FromVisibilityProperty, value);
            }
        }
        #endregion

        #region DependencyVisibility
        /// <summary>
        /// Each read evaluates the configured binding against the Dependency through a temporary
        /// BindableValue, which is disposed right away. With no binding configured, the result is
        /// Visible.
        /// </summary>
        private Visibility DependencyVisibility
        {
            get
            {
                if (GanttControl.DependencyLineVisibilityBinding != null)
                {
                    Visibility result;
                    using (BindableValue<Visibility> property = new BindableValue<Visibility>(Dependency, GanttControl.DependencyLineVisibilityBinding, BindingMode.OneWay))
                    {
                        result = (Visibility)property.Value;
                    }
                    return result;
                }

                return Visibility.Visible;
            }
        }
        #endregion

        #region GanttControl
        public GanttControl GanttControl
        {
            get
            {
                return _ganttOwner;
            }
            private set
            {
                _ganttOwner = value;
            }
        }
        #endregion

        #region Dependency
        public Dependency Dependency
        {
            get
            {
                return _dependency;
            }
            set
            {
                _dependency = value;
            }
        }
        #endregion

        #region StartTask
        public Task StartTask
        {
            get
            {
                return _startTask;
            }
            private set
            {
                _startTask = value;
            }
        }
        #endregion

        #region StartTaskView
        public GanttTaskView StartTaskView
        {
            get
            {
                return _startTaskView;
            }
            private set
            {
                _startTaskView = value;
            }
        }
        #endregion

        #region EndTask
        public Task EndTask
        {
            get
            {
                return _endTask;
            }
            set
            {
                _endTask = value;
            }
        }
        #endregion

        #region EndTaskView
        public GanttTaskView EndTaskView
        {
            get
            {
                return _endTaskView;
            }
            set
            {
                _endTaskView = value;
            }
        }
        #endregion

        #region StartItemIndex
        /// <summary>
        /// This is the position of the start task's view among the collection's visible rows.
        /// </summary>
        public int StartItemIndex
        {
            get
            {
                return _ganttTaskViews.VisibleIndexOf(StartTaskView);
            }
        }
        #endregion

        #region EndItemIndex
        public int EndItemIndex
        {
            get
            {
                return _ganttTaskViews.VisibleIndexOf(EndTaskView);
            }
        }
        #endregion

        #region VerticalDistanceBetweenStartAndEnd
        /// <summary>
        /// If the start task is on visible row 2 and the end task on row 5, the result is 3. It is
        /// negative when the end task is above the start task.
        /// </summary>
        public int VerticalDistanceBetweenStartAndEnd
        {
            get
            {
                return EndItemIndex - StartItemIndex;
            }
        }
        #endregion

        #region Methods

        private void Dependency_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            SetStartEndTimes();
        }

        /// <summary>
        /// The constructor and every Loaded event both subscribe, and this flag keeps the handlers
        /// from being attached twice.
        /// </summary>
        private bool _subscribed;

        private void SubscribeToDependency()
        {
            if (_subscribed)
            {
                return;
            }
            _subscribed = true;
            Dependency.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(Dependency_PropertyChanged);
            Dependency.From.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(StartOrEndTask_PropertyChanged);
            Dependency.To.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(StartOrEndTask_PropertyChanged);
        }

        private void UnsubscribeFromDependency()
        {
            if (!_subscribed)
            {
                return;
            }
            _subscribed = false;
            // Removing a new delegate instance works because delegates compare equal when their
            // target and method match.
            Dependency.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(Dependency_PropertyChanged);
            Dependency.From.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(StartOrEndTask_PropertyChanged);
            Dependency.To.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(StartOrEndTask_PropertyChanged);
        }

        /// <summary>
        /// The schedule value itself is not read here; a change only triggers a recompute of the
        /// times.
        /// </summary>
        private static void OnWorkTimeScheduleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            GanttDependencyView sourceObj = (GanttDependencyView)d;
            sourceObj.SetStartEndTimes();
        }

        /// <summary>
        /// StartTime is taken from the From task and EndTime from the To task. For StartToStart
        /// both are start times, for FinishToFinish both are end times, and for StartToFinish it is
        /// From's start and To's end.
        /// </summary>
        private void SetStartEndTimes()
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
                // Any other type runs from the end of the From task to the start of the To task.
                default:
                    StartTime = Dependency.From.EndTime;
                    EndTime = Dependency.To.StartTime;
                    break;
            }
        }

        void StartOrEndTask_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Changes to any other task property are ignored.
            if (e.PropertyName == "StartTime" || e.PropertyName == "EndTime")
            {
                SetStartEndTimes();
            }
        }

        #region OnVisibilityChanged
        private static void OnVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((GanttDependencyView)d).UpdateVisibility();
        }
        #endregion

        private void UpdateVisibility()
        {
            // If any of the three is Hidden or Collapsed, the view collapses.
            if (DependencyVisibility == Visibility.Visible && ToVisibility == Visibility.Visible && FromVisibility == Visibility.Visible)
            {
                Visibility = Visibility.Visible;
            }
            else
            {
                Visibility = Visibility.Collapsed;
            }
        }

        private WorkTimeSchedule WorkTimeSchedule
        {
            get { return (WorkTimeSchedule)GetValue(WorkTimeScheduleProperty); }
            set { SetValue(WorkTimeScheduleProperty, value); }
        }

        public static readonly DependencyProperty WorkTimeScheduleProperty =
            DependencyProperty.Register("WorkTimeSchedule", typeof(WorkTimeSchedule), typeof(GanttDependencyView), new PropertyMetadata(null, new PropertyChangedCallback(OnWorkTimeScheduleChanged)));
        #region ToString
        /// <summary>
        /// Produces "View Of: " followed by the dependency's own string form.
        /// </summary>
        public override string ToString()
        {
            return string.Format("View Of: {0}", Dependency);
        }
        #endregion
        #endregion
    }

}
