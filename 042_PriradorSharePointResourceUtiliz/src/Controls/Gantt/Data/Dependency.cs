/*
 * Links two Gantt tasks so that From constrains To by a DependencyType plus a Lag measured in
 * working time. The dependency listens to both tasks' PropertyChanged events, and to its own Type
 * and Lag changes, and answers them by passing itself to UpdateScope.TotalUpdate unless the static
 * SuppressUpdates flag is set. Its IBindableItem TotalUpdate and PartialUpdate both run
 * EnforceConstraint, which moves To forward or back to its strict start through the model.
 * CanStartAt and GetEarliestStart answer scheduling queries using the model's working-time
 * arithmetic. Dispose detaches the listeners and returns To to its preferred start.
 */
using System;
using System.ComponentModel;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data
{
    public class Dependency : IBindableItem, INotifyPropertyChanged, IDisposable
    {
        #region Implementation of INotiftyPropertyChanged

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Static, so it is shared by every Dependency. While it is true, changes request no
        /// update, and EnforceConstraint will not pull To back to an earlier start.
        /// </summary>
        private static bool dependenceListUpdateDisabled = false;

        #endregion

        private Task fromTask;
        private Task toTask;
        private DependencyType type;
        private TimeSpan lag;
        private object tag;
        /// <summary>
        /// Supplies working-duration arithmetic, start and finish computation, the enforcement
        /// flags and task rescheduling.
        /// </summary>
        private GanttModel Model { get; set; }

        /// <summary>
        /// With no type given, the link is FinishToStart.
        /// </summary>
        internal Dependency(GanttModel model, Task from, Task to)
            : this(model, from, to, DependencyType.FinishToStart)
        {
        }

        internal Dependency(GanttModel model, Task from, Task to, DependencyType type)
        {
            Model = model;
            // Values are assigned through the setters, so a changed Type already requests an
            // update through OnPropertyChanged.
            From = from;
            To = to;
            Type = type;
            // Lag starts at zero, so it adds no working time until someone sets it.
            Lag = TimeSpan.Zero;

            // One handler serves both tasks and never inspects the sender, because a timing change
            // on either side needs the same re-check.
            From.PropertyChanged += (from_PropertyChanged);
            To.PropertyChanged += (from_PropertyChanged);
            // Requests an update once the listeners are attached, even when the Type setter saw no
            // change.
            OnStrictTaskChanged();
        }

        #region Private methods

        private void HandleThisObservableObjectPropertyChanged(string propertyName)
        {
            // Only Type and Lag alter the constraint; Tag does not, and the task references cannot
            // change after construction.
            switch (propertyName)
            {
                case "Type":
                case "Lag":
                    OnStrictTaskChanged();
                    break;
            }
        }

        private void from_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only timing changes can break the constraint, so other task properties are ignored.
            if (e.PropertyName == "StartTime" ||
                e.PropertyName == "EndTime")
            {
                OnStrictTaskChanged();
            }
        }

        #endregion

        public Task From
        {
            get
            {
                return fromTask;
            }
            private set
            {
                if (fromTask != value)
                {
                    fromTask = value;
                    OnPropertyChanged("FromTask");
                }
            }
        }


        public DependencyType Type
        {
            get
            {
                return type;
            }
            set
            {
                if (type != value)
                {
                    type = value;
                    OnPropertyChanged("Type");
                }
            }
        }

        public TimeSpan Lag
        {
            get
            {
                return lag;
            }
            set
            {
                if (lag != value)
                {
                    lag = value;
                    OnPropertyChanged("Lag");
                }
            }
        }

        /// <summary>
        /// Gets or sets object that is associated with this <see cref="Dependency"/> and can be used for its identification.
        /// </summary>
        /// <value>The tag.</value>
        public object Tag
        {
            get
            {
                return tag;
            }
            set
            {
                if (tag != value)
                {
                    tag = value;
                    OnPropertyChanged("Tag");
                }
            }
        }


        internal static bool SuppressUpdates
        {
            get
            {
                return dependenceListUpdateDisabled;
            }

            set
            {
                dependenceListUpdateDisabled = value;
            }
        }

        /// <summary>
        /// Gets the task that is constrained by this <see cref="Dependency"/>.
        /// </summary>
        /// <value>A <see cref="Task"/> that depends on <see cref="From"/>.</value>
        public Task To
        {
            get
            {
                return toTask;
            }
            private set
            {
                if (toTask != value)
                {
                    toTask = value;
                    OnPropertyChanged("ToTask");
                }
            }
        }

        #region Implementation of Internal methods

        /// <summary>
        /// Checks whether To, placed at the candidate time in endTime, would satisfy the link. The
        /// model's ComputeStartAndFinish takes that time and To's effort and writes back into
        /// endTime and strictStart, which then serve as To's start and finish. Any task other than
        /// To is always accepted.
        /// </summary>
        internal bool CanStartAt(Task task, DateTime endTime)
        {
            if (task == To)
            {
                DateTime strictStart = DateTime.MinValue;
                Model.ComputeStartAndFinish(endTime, task.Effort,
                    ref endTime, ref strictStart);

                // A negative span means the linked points are out of order. For example,
                // FinishToStart with From ending at 10:00 and a candidate start of 09:00 gives
                // −1h, so the method returns false.
                TimeSpan lag = GetDependencyTimeSpan(From.StartTime, From.EndTime, endTime, strictStart);

                if (lag < TimeSpan.Zero)
                {
                    return false;
                }

                // Subtracting the span from the candidate start recovers From's anchor point, and
                // Lag is then added in working time. Example: FinishToStart, From ends at 10:00,
                // candidate at 12:00, so the span is 2h and the anchor is 10:00 plus Lag; the
                // candidate passes if it is not earlier.
                var start = Model.AddWorkingDuration(endTime - lag, Lag);
                if (endTime < start)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Picks From's anchor point by link type and adds Lag through the model, so non-working
        /// time is respected. None is treated as FinishToStart.
        /// </summary>
        internal DateTime GetEarliestStart()
        {
            DateTime startOfConnectedTask = DateTime.MinValue;
            switch (Type)
            {
                case DependencyType.FinishToStart:
                case DependencyType.None:
                    startOfConnectedTask = From.EndTime;
                    break;

                case DependencyType.StartToStart:
                    startOfConnectedTask = From.StartTime;
                    break;

                case DependencyType.FinishToFinish:
                    // The start that would let To, with its own effort, finish together with
                    // From.
                    startOfConnectedTask = From.EndTime - To.Effort;
                    break;
                case DependencyType.StartToFinish:
                    startOfConnectedTask = From.StartTime;
                    break;
            }

            return Model.AddWorkingDuration(startOfConnectedTask, Lag);
        }

        #endregion


        /// <summary>
        /// Returns the signed gap between the two linked points, where zero or more means the order
        /// holds. Any type not listed explicitly, such as FinishToStart or None, measures To's
        /// start against From's end.
        /// </summary>
        TimeSpan GetDependencyTimeSpan(DateTime fromStart, DateTime fromEnd, DateTime toStart, DateTime toEnd)
        {
            switch (Type)
            {
                case DependencyType.StartToStart:
                    return toStart - fromStart;

                case DependencyType.FinishToFinish:
                    return toEnd - fromEnd;

                case DependencyType.StartToFinish:
                    return toEnd - fromStart;

                default:
                    return toStart - fromEnd;
            }
        }

        /// <summary>
        /// All reactions to task, Type or Lag changes pass through here, so SuppressUpdates
        /// silences them in one place.
        /// </summary>
        void OnStrictTaskChanged()
        {
            if (!SuppressUpdates)
            {
                UpdateScope.TotalUpdate(this, null);
            }
        }

        #region Implementation of IDisposable

        /// <summary>
        /// Releases any system resources associated with this <see cref="Dependency"/>.
        /// </summary>
        public void Dispose()
        {
            // Detaching the listeners stops the tasks from calling back into this dependency after
            // disposal.
            From.PropertyChanged -= (from_PropertyChanged);
            To.PropertyChanged -= (from_PropertyChanged);

            UpdateScope.SafeDispose(this);
            // Once the link is gone, To returns to the start it would have without this
            // constraint.
            Model.SetTaskStartTime(To, To.PreferredStartTime);
        }

        #endregion

        #region Implementation of IBindableItem

        void IBindableItem.PartialUpdate(object o)
        {
            ((IBindableItem)this).TotalUpdate();
        }

        void IBindableItem.TotalUpdate()
        {
            EnforceConstraint();
        }

        /// <summary>
        /// Moves To so that it lies exactly at the earliest start this link allows.
        /// </summary>
        internal void EnforceConstraint()
        {
            if (Model.EnforceDependencyConstraints)
            {
                // Tasks already under way (ProgressPercent above zero) are left in place unless
                // the model permits shifting them.
                if (Model.CanShiftInProgressTasks || To.ProgressPercent <= 0)
                {
                    TimeSpan diffOfDependencySpans = GetDependencyTimeSpan(From.StartTime, From.EndTime, To.StartTime, To.EndTime);

                    // To's start minus the gap gives From's anchor point, and Lag is then added in
                    // working time. Example: FinishToStart, From ends at 09:00 and To starts at
                    // 08:00, so the gap is −1h and strictStart is 09:00 plus Lag.
                    DateTime strictStart = Model.AddWorkingDuration(To.StartTime - diffOfDependencySpans, Lag);
                    if (To.StartTime < strictStart)
                    {
                        // A start that is too early is pushed forward through the task's own
                        // ShiftForwardTo.
                        To.ShiftForwardTo(strictStart);
                    }
                    else if (To.StartTime > strictStart && !dependenceListUpdateDisabled)
                    {
                        // A start that is later than needed is pulled back through the model, but
                        // only while updates are not suppressed.
                        Model.SetTaskStartTime(To, strictStart);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Raises the event first and then applies the internal reaction, so Type and Lag changes
        /// take effect even when nobody subscribes.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }

            HandleThisObservableObjectPropertyChanged(name);
        }
        /// <summary>
        /// Shows the link as "From / To; Type" using the task names.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} / {1}; {2}", From.TaskName, To.TaskName, Type);
        }
    }
}
