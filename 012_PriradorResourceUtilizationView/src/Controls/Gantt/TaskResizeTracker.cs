/*
 * Tracks a live resize of one Gantt task bar and exposes the resulting proposed duration and end
 * as bindable properties. The constructor snapshots the task's start and duration and the bar's
 * left edge, and locates the enclosing GanttControl. Each ResizeTo call converts the bar's new
 * pixel width into effort, and the ProposedDuration setter then raises change notices for every
 * derived display property and updates HasChanged. The task itself is not modified here.
 */
using System;
using System.ComponentModel;
using Prirador.ResourceUtilization.View.Controls.Gantt.Data;
using Prirador.ResourceUtilization.View.Controls.Utils;
using Prirador.ResourceUtilization.View.Controls.Converters;

namespace Prirador.ResourceUtilization.View.Controls.Gantt
{
    public class TaskResizeTracker : INotifyPropertyChanged
    {
        public TaskResizeTracker(GanttTaskItemBar taskItemBar)
        {
            _taskItemBar = taskItemBar;
            _originalStart = taskItemBar.TaskView.Task.StartTime;
            _originalEnd = taskItemBar.TaskView.Task.EndTime;
            _originalDuration = taskItemBar.TaskView.Task.Duration;
            _originalWidth = taskItemBar.OriginalWidth;
            _originalLeft = taskItemBar.OriginalLeft;
            // Starting at the original duration keeps HasChanged false until a resize produces a
            // different value.
            ProposedDuration = _originalDuration;
            _group = VisualTreeUtils.TryFindAncestor<GanttControl>(taskItemBar);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Pixels become band positions by dividing by the control's band width; for example, left
        /// 100, width 150 and band width 50 give bands 2 to 5. The work units counted between those
        /// positions from the original start are read as hours, and the control converts them to
        /// effort.
        /// </summary>
        public void ResizeTo(double newWidth)
        {
            double startHour = TimeScaleCalculator.CountWorkUnits(this._taskItemBar.TimeScaleType, _originalStart, this._originalLeft / this._group.TimeBandWidth, (this._originalLeft + newWidth) / this._group.TimeBandWidth, this._taskItemBar.WorkTimeSchedule);
            TimeSpan widthTime = TimeSpan.FromHours(startHour);
            this.ProposedDuration = this._group.CalculateTaskEffortFromTaskWidth(widthTime);
        }

        public Task Task
        {
            get { return this._taskItemBar.TaskView.Task; }
        }

        public bool HasChanged
        {
            get { return this._hasChanged; }
            private set
            {
                if (this._hasChanged != value)
                {
                    this._hasChanged = value;
                    this.OnPropertyChanged("HasChanged");
                }
            }
        }

        private bool _hasChanged;

        public TimeSpan ProposedDuration
        {
            get { return this._proposedDuration; }
            // The derived properties have no setters of their own, so their change notices are
            // raised here whenever the duration changes.
            private set
            {
                if (this._proposedDuration != value)
                {
                    this._proposedDuration = value;
                    this.OnPropertyChanged("ProposedDuration");
                    this.OnPropertyChanged("ProposedDurationString");
                    this.OnPropertyChanged("ProposedEnd");
                    this.OnPropertyChanged("ProposedEndString");
                    this.HasChanged = (this._proposedDuration != this._originalDuration);
                }
            }
        }

        private TimeSpan _proposedDuration;

        public string ProposedDurationString
        {
            get
            {
                return DurationFormatter.FormatDuration(this.ProposedDuration, this._group.GetTimeScaleSettings());
            }
        }

        public DateTime ProposedEnd
        {
            get
            {
                // Without a work schedule the end is plain calendar time, so 09:00 plus 10 hours
                // gives 19:00; with a schedule, the duration is placed into working time.
                if (this._taskItemBar.WorkTimeSchedule == null)
                    return this._originalStart + this.ProposedDuration;
                return this._taskItemBar.WorkTimeSchedule.GetEndUsingDuration(this._originalStart, this.ProposedDuration);
            }
        }

        public string ProposedEndString
        {
            get
            {
                return DateTimeToTextConverter.ToText(this.ProposedEnd);
            }
        }

        public string ProposedStartString
        {
            get
            {
                // Resizing only moves the end, so the start shown is always the one captured at
                // construction.
                return DateTimeToTextConverter.ToText(this._originalStart);
            }
        }

        private GanttTaskItemBar _taskItemBar;
        private DateTime _originalStart;
        private DateTime _originalEnd;
        private TimeSpan _originalDuration;
        private double _originalWidth;
        private double _originalLeft;
        private GanttControl _group;
    }
}
