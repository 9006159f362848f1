/*
 * Links a predecessor task to a successor task through a type and a lag, and moves the successor
 * to keep that link. Construction, changes to Type or Lag, and changes to either task's StartTime
 * or EndTime all call NotifyAspectModified. That call starts a partial update through Utility
 * unless the static DependencyLagChanging flag is set. PartialUpdate and TotalUpdate both end in
 * ShiftSuccessor, which uses GetTimeDistance and the model's calendar arithmetic to place the
 * successor. Dispose unhooks the task handlers, stops updates and returns the successor to its
 * preferred start.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Globalization;
using Prirador.SharePoint.GanttView.Controls.Utils;

namespace Prirador.SharePoint.GanttView.Controls.Gantt.Data
{
    /// <summary>
    /// Represents a dependency between two tasks.
    /// </summary>
    public class Dependency : IPartiallyUpdatable, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// The lag-changing flag starts cleared, so updates run by default.
        /// </summary>
        static Dependency()
        {
            DependencyLagChanging = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Dependency"/> class.
        /// </summary>
        /// <param name="from">From.</param>
        /// <param name="to">To.</param>
        internal Dependency(GanttModel ganttModel, Task from, Task to)
            : this(ganttModel, from, to, DependencyType.FinishToStart)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Dependency"/> class.
        /// </summary>
        /// <param name="from">From.</param>
        /// <param name="to">To.</param>
        internal Dependency(GanttModel ganttModel, Task from, Task to, DependencyType type)
        {
            // The setters below already raise PropertyChanged, but only Type or Lag changes start
            // an update. The final NotifyAspectModified starts one either way.
            this.Model = ganttModel;
            From = from;
            To = to;
            Type = type;
            Lag = TimeSpan.Zero;

            // Both tasks are watched so that moving either one re-runs the shift. Dispose removes
            // these handlers.
            From.PropertyChanged += TaskPropertyChanged;
            To.PropertyChanged += TaskPropertyChanged;

            NotifyAspectModified();
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
        private void ProcessPropertyChanged(string name)
        {
            // Tag and the task references raise change events but start no update.
            if (name == "Type" || name == "Lag")
            {
                NotifyAspectModified();
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "The guard value 'From' and 'To' do need to be assigned.")]
        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        private void TaskPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other task properties are ignored; only date changes can break the link.
            if (e.PropertyName == "StartTime" || e.PropertyName == "EndTime")
            {
                NotifyAspectModified();
            }
        }

        /// <summary>
        /// Gives the gap between the endpoints that Type links: successor endpoint minus
        /// predecessor endpoint. FinishToStart and any other value use successor start minus
        /// predecessor finish. Example: a predecessor ending at 10:00 and a successor starting at
        /// 12:00 give two hours.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "The guard value 'From' and 'To' do need to be assigned.")]
        private TimeSpan GetTimeDistance(DateTime fromStart, DateTime fromFinish, DateTime toStart, DateTime toFinish)
        {
            switch (Type)
            {
                case DependencyType.StartToStart:
                    return toStart - fromStart;
                case DependencyType.FinishToFinish:
                    return toFinish - fromFinish;
                case DependencyType.StartToFinish:
                    return toFinish - fromStart;
                default:
                    return toStart - fromFinish;
            }
        }

        private void NotifyAspectModified()
        {
            if (!DependencyLagChanging)
            {
                Utility.BeginPartialUpdate(this, null);
            }
        }

        /// <summary>
        /// Determines whether the task may be extended to the new finish time.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="newFinishTime"></param>
        /// <returns></returns>
        internal bool CanTaskExtendProgress(Task t, DateTime newFinishTime)
        {
            // Only the successor is checked; any other task may extend. The model derives a start
            // from the new finish and the task's effort. The change is refused if that puts the
            // successor's endpoint before the predecessor's (a negative gap), or if the finish
            // lands before the gap-and-lag bound computed below.
            if (t == To)
            {
                // Compute possible new start time.                
                var newStart = DateTime.MinValue;
                Model.RebalanceFinishTimeAndStart(newFinishTime, t.Effort, ref newFinishTime, ref newStart);

                TimeSpan distance = GetTimeDistance(From.StartTime, From.EndTime, newStart, newFinishTime);

                if (distance < TimeSpan.Zero)
                    return false;
                var potentialNewStart = Model.AddCalendarTime(newFinishTime - distance, Lag);
                if (newFinishTime < potentialNewStart)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Gets the time the successor task must start at.
        /// </summary>
        /// <returns></returns>
        internal DateTime GetTimeTaskMustStartAt()
        {
            // Chooses the predecessor date that the type ties to, then adds the lag through the
            // model's calendar.
            var time = new DateTime();
            switch (Type)
            {
                case DependencyType.FinishToStart:
                case DependencyType.None:
                    time = From.EndTime;
                    break;
                case DependencyType.StartToStart:
                    time = From.StartTime;
                    break;
                case DependencyType.FinishToFinish:
                    // FinishToFinish gives the start that would let the successor, with its own
                    // effort, finish with From.
                    time = From.EndTime - To.Effort;
                    break;
                // StartToFinish uses the predecessor's start, the same base as StartToStart.
                case DependencyType.StartToFinish:
                    time = From.StartTime;
                    break;
            }
            return Model.AddCalendarTime(time, Lag);
        }

        #region IDisposable Members

        /// <summary>
        /// DependenciesCollection calls this when the dependency is removed, replaced or cleared.
        /// Each call also moves the successor back to its preferred start.
        /// </summary>
        public void Dispose()
        {
            From.PropertyChanged -= TaskPropertyChanged;
            To.PropertyChanged -= TaskPropertyChanged;
            Utility.StopPartialUpdate(this);
            Model.ShiftTask(To, To.PreferredStartTime);
        }

        #endregion

        /// <summary>
        /// Does nothing unless the model enforces constraints. Tasks already in progress are left
        /// alone unless the model allows shifting them.
        /// </summary>
        internal void ShiftSuccessor()
        {
            if (!Model.EnforceDependencyConstraints)
                return;

            if (!Model.CanShiftInProgressTasks && To.ProgressPercent > 0)
                return;

            // The target start is the current start minus the gap plus the lag. Example under
            // FinishToStart, with the lag counted as plain time: the predecessor ends at 10:00,
            // the successor starts at 09:00, so the gap is -1h. A lag of 2h then gives a target of
            // 12:00.
            TimeSpan distance = GetTimeDistance(From.StartTime, From.EndTime, To.StartTime, To.EndTime);

            // Try to shift the successor, taking dependency-lag into acount.
            DateTime toSuccess = Model.AddCalendarTime(To.StartTime - distance, Lag);

            // A successor earlier than the target is pushed later through PotentialMoveByTime. A
            // later one is pulled back with ShiftTask, but not while the lag-changing flag is set.
            if (To.StartTime < toSuccess)
            {
                if (-distance < TimeSpan.Zero)
                    distance = TimeSpan.Zero;

                To.PotentialMoveByTime(toSuccess);
            }
            else if (To.StartTime > toSuccess && !DependencyLagChanging)
            {
                // Shift task to move back, no information is lost.
                Model.ShiftTask(To, toSuccess);
            }
        }

        /// <summary>
        /// Listeners hear the change first; ProcessPropertyChanged then decides whether an update
        /// starts.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
            ProcessPropertyChanged(name);
        }

        #region IPartiallyUpdatable Members

        /// <summary>
        /// The payload is ignored; a partial update does the same work as a total one.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = "Intended for partial updation."), DebuggerHidden]
        void IPartiallyUpdatable.PartialUpdate(object payLoad)
        {
            ((IPartiallyUpdatable)this).TotalUpdate();
        }

        [SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes", Justification = "Intended for partial updation."), DebuggerHidden]
        void IPartiallyUpdatable.TotalUpdate()
        {
            ShiftSuccessor();
        }

        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.String.Format(System.String,System.Object,System.Object,System.Object)")]
        public override string ToString()
        {
            return String.Format(CultureInfo.CurrentCulture, "{0} / {1}; {2}", From.TaskName, To.TaskName, Type);
        }

        /// <summary>
        /// Gets or sets from.
        /// </summary>
        /// <value>From.</value>
        public Task From
        {
            get { return _from; }
            // From and To are set only in the constructor, so a dependency keeps the same two
            // tasks for its whole life.
            private set
            {
                if (_from != value)
                {
                    _from = value;
                    OnPropertyChanged("FromTask");
                }
            }
        }

        /// <summary>
        /// Shared by every dependency. While it is true, no updates start and ShiftSuccessor never
        /// pulls a successor back.
        /// </summary>
        internal static bool DependencyLagChanging
        {
            get { return _dependencyLagChanging; }
            set { _dependencyLagChanging = value; }
        }
        private static bool _dependencyLagChanging;
        private Task _from;
        private Task _to;
        private DependencyType _type;

        /// <summary>
        /// Gets or sets the lag time between the two tasks.
        /// </summary>
        /// <value>The lag time between the two tasks.</value>
        public TimeSpan Lag
        {
            get { return _lag; }
            set
            {
                if (_lag != value)
                {
                    _lag = value;
                    OnPropertyChanged("Lag");
                }
            }
        }
        private TimeSpan _lag;



        /// <summary>
        /// Supplies rebalancing, calendar arithmetic and shifting. It is set once, in the
        /// constructor.
        /// </summary>
        private GanttModel Model { get; set; }





        /// <summary>
        /// Gets or sets the <see cref="System.Object"/> with the specified name.
        /// </summary>
        public object Tag
        {
            get { return _tag; }
            set
            {
                // Compares by reference, so an equal but distinct object still counts as a change.
                if (_tag != value)
                {
                    _tag = value;
                    OnPropertyChanged("Tag");
                }
            }
        }
        private object _tag;

        /// <summary>
        /// Gets or sets to.
        /// </summary>
        /// <value>To.</value>
        public Task To
        {
            get { return _to; }
            private set
            {
                if (_to != value)
                {
                    _to = value;
                    OnPropertyChanged("ToTask");
                }
            }
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public DependencyType Type
        {
            get { return _type; }
            set
            {
                if (_type != value)
                {
                    _type = value;
                    OnPropertyChanged("Type");
                }
            }
        }
    }
}
