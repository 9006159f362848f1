/*
 * Wraps one Dependency for display: it turns the dependency type into a StartTime and EndTime pair
 * and exposes the visible row indices of both task views for GanttDependencyLine to draw. Times
 * are recomputed when the dependency raises PropertyChanged, when either task's StartTime or
 * EndTime changes, and when the bound WorkTimeSchedule changes. Visibility is Visible only if the
 * GanttControl's optional visibility binding yields Visible for the dependency and both task views
 * are visible; otherwise it is Collapsed. Deriving from FrameworkElement lets these values be
 * dependency properties with bindings to the object itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Windows.Data;
using Prirador.SharePoint.GanttView.Controls.Gantt.Data;
using Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    #region WholeSource
    public class GanttDependencyView : FrameworkElement
    {

        /// <summary>
        /// Start-to-start uses both starts, finish-to-finish both ends, and start-to-finish the
        /// From start with the To end. Any other type uses the From end and the To start. Reads
        /// Dependency, so it must be set first.
        /// </summary>
        private void HandleDependencyTypeChanged()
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

        private void Task_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only time changes matter here; other task property changes are ignored.
            if (e.PropertyName == "StartTime" || e.PropertyName == "EndTime")
            {
                HandleDependencyTypeChanged();
            }
        }
        private GanttTaskViewCollection _taskViews;

        public GanttDependencyView(Dependency dependency, GanttTaskViewCollection taskViews, GanttControl ganttControl)
        {
            this.Dependency = dependency;
            this.StartTask = dependency.From;
            this.EndTask = dependency.To;
            // Both tasks must have entries in taskViews, whose indexer is keyed by task.
            this.StartTaskView = taskViews[this.StartTask];
            this.EndTaskView = taskViews[this.EndTask];

            _taskViews = taskViews;

            // Times are computed before subscribing, so the dependency-property defaults are
            // replaced at once.
            HandleDependencyTypeChanged();
            this.Dependency.PropertyChanged += new PropertyChangedEventHandler(Link_PropertyChanged);
            this.Dependency.From.PropertyChanged += new PropertyChangedEventHandler(Task_PropertyChanged);
            this.Dependency.To.PropertyChanged += new PropertyChangedEventHandler(Task_PropertyChanged);
            // Set before the bindings below because the WorkTimeSchedule path goes through it, and
            // the visibility change callbacks call UpdateVisibility, which reads GanttControl.
            this.GanttControl = ganttControl;

            // Set up the Bindings
            Binding binding = new Binding("StartTaskView.IsVisible");
            binding.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
            SetBinding(FromVisibilityProperty, binding);

            binding = new Binding("EndTaskView.IsVisible");
            binding.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
            SetBinding(ToVisibilityProperty, binding);


            binding = new Binding("GanttControl.WorkTimeSchedule");
            binding.RelativeSource = new RelativeSource(RelativeSourceMode.Self);
            SetBinding(WorkTimeScheduleProperty, binding);

            // Evaluates visibility explicitly even if no binding change callback fired.
            UpdateVisibility();

        }

        private void Link_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any dependency property change, including a type change, recomputes both anchor
            // times.
            HandleDependencyTypeChanged();


        }

        #region Dependency Properties

        /// <summary>
        /// A schedule change recomputes the anchor times.
        /// </summary>
        private static void WorkTimeScheduleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((GanttDependencyView)d).HandleDependencyTypeChanged();
        }

        // Using a DependencyProperty as the backing store for StartTime.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty StartTimeProperty =
            DependencyProperty.Register("StartTime", typeof(DateTime), typeof(GanttDependencyView), new PropertyMetadata(DateTime.Now));


        /// <summary>
        /// Anchor time on the start task side, bound into GanttDependencyLine.StartTime.
        /// </summary>
        public DateTime StartTime
        {
            get { return (DateTime)GetValue(StartTimeProperty); }
            set { SetValue(StartTimeProperty, value); }
        }


        // Using a DependencyProperty as the backing store for EndTime.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty EndTimeProperty =
            DependencyProperty.Register("EndTime", typeof(DateTime), typeof(GanttDependencyView), new PropertyMetadata(DateTime.Now));


        /// <summary>
        /// Anchor time on the end task side, bound into GanttDependencyLine.EndTime.
        /// </summary>
        public DateTime EndTime
        {
            get { return (DateTime)GetValue(EndTimeProperty); }
            set { SetValue(EndTimeProperty, value); }
        }




        /// <summary>
        /// Private and filled only by the binding to GanttControl.WorkTimeSchedule; its change
        /// callback triggers recalculation.
        /// </summary>
        private WorkTimeSchedule WorkTimeSchedule
        {
            get { return (WorkTimeSchedule)GetValue(WorkTimeScheduleProperty); }
            set { SetValue(WorkTimeScheduleProperty, value); }
        }


        // Using a DependencyProperty as the backing store for WorkTimeSchedule.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty WorkTimeScheduleProperty =
           DependencyProperty.Register("WorkTimeSchedule", typeof(WorkTimeSchedule), typeof(GanttDependencyView), new PropertyMetadata(null, WorkTimeScheduleChanged));




        /// <summary>
        /// Both visibility inputs default to Visible and call UpdateVisibility when they change.
        /// </summary>
        internal static readonly DependencyProperty ToVisibilityProperty =
            DependencyProperty.Register("ToVisibility", typeof(Visibility), typeof(GanttDependencyView), new PropertyMetadata(Visibility.Visible, VisibilityPropertyChanged));


        private Visibility ToVisibility
        {
            get { return (Visibility)GetValue(ToVisibilityProperty); }
            set { SetValue(ToVisibilityProperty, value); }
        }


        internal static readonly DependencyProperty FromVisibilityProperty =
            DependencyProperty.Register("FromVisibility", typeof(Visibility), typeof(GanttDependencyView), new PropertyMetadata(Visibility.Visible, VisibilityPropertyChanged));


        private Visibility FromVisibility
        {
            get { return (Visibility)GetValue(FromVisibilityProperty); }
            set { SetValue(FromVisibilityProperty, value); }
        }
        
        #endregion



        private static void VisibilityPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((GanttDependencyView)d).UpdateVisibility();
        }

        /// <summary>
        /// Collapsed as soon as any one of the three inputs is not Visible.
        /// </summary>
        private void UpdateVisibility()
        {
            if (MyVisibility == Visibility.Visible && ToVisibility == Visibility.Visible && FromVisibility == Visibility.Visible)
                Visibility = Visibility.Visible;
            else
                Visibility = Visibility.Collapsed;
        }

        public override string ToString()
        {
            return string.Format("View Of: {0}", Dependency);
        }


        private Visibility MyVisibility
        {
            get
            {
                Visibility visibility;

                // The binding is applied to the Dependency through a temporary one-way
                // BindingDummy, read once and disposed; without a binding the dependency counts as
                // visible.
                if (GanttControl.DependencyLineVisibilityBinding != null) 
                {
                    using (ControlsUtils.BindingDummy<Visibility> dummy = new ControlsUtils.BindingDummy<Visibility>(Dependency, GanttControl.DependencyLineVisibilityBinding, BindingMode.OneWay))
                    {
                        visibility = dummy.Value;
                    }
                }
                else
                    return Visibility.Visible;

                return visibility;
            }
        }



        #region Properties

        public int VerticalDistanceBetweenStartAndEnd
        {
            get
            {
                // Signed row distance: start row 3 and end row 1 give -2, so the line is drawn
                // upward.
                return EndItemIndex - StartItemIndex;
            }
        }

        public int StartItemIndex
        {
            get
            {
                // Read fresh from the collection's visible order on each access, so it follows
                // rows being hidden or moved.
                return _taskViews.VisibleIndexOf(StartTaskView);
            }
        }

        public int EndItemIndex
        {
            get
            {
                return _taskViews.VisibleIndexOf(EndTaskView);
            }
        }

        public GanttTaskView EndTaskView
        {
            get;
            set;
        }

        public Task EndTask
        {
            get;
            set;
        }

        public GanttControl GanttControl
        {
            get;
            private set;
        }

        public Dependency Dependency
        {
            get;
            set;
        }

        public Task StartTask
        {
            get;
            private set;
        }

        public GanttTaskView StartTaskView
        {
            get;
            private set;
        }


        #endregion

    }
    #endregion


}
