using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.ComponentModel;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Converters;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
	/// <summary>
	/// This class tracks the re-size of a new task bar.
	/// </summary>
    public class NewTaskResizeTracker : INotifyPropertyChanged
    {
        private GanttTaskItemBar _taskItem;
        private DateTime _proposedStart;
        private double _originalWidth;
        private double _originalLeft;
        private TimeSpan _started;
        private GanttControl _ganttChart;
        private TimeSpan _dragDuration;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Constructs this class and sets the width and location.
        /// </summary>
        public NewTaskResizeTracker(GanttTaskItemBar task, double startX)
        {
            _taskItem = task;
            // The owning GanttControl is looked up once here; every conversion between pixels and
            // time below depends on it.
            _ganttChart = VisualTreeHelpers.FindParentOfType<GanttControl>(task);
            _started = TimeSpan.Zero;
            _originalWidth = task.OriginalWidth;
            _originalLeft = task.OriginalLeft;
            // The start is snapped before the duration is reset, so the first duration and end
            // figures already use the rounded start.
            SetStartPoint(startX);
            ProposedDuration = _started;
        }

        /// <summary>
        /// Raises the properties change event.
        /// </summary>
        /// <param name="name">The name of the changed property.</param>
        protected virtual void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Sets the beginning of the taskbar.
        /// </summary>
        public void SetStartPoint(double startPosition)
        {
            ProposedStart = _ganttChart.RoundTime(_ganttChart.GanttChart.GanttDateTimeFromPosition(startPosition));
        }

        /// <summary>
        /// Resizing the taskbar based on its new width.
        /// </summary>
        public void ResizeTo(double newWidth)
        {
            // Both edges are turned into time-band units by dividing by TimeBandWidth. With a
            // width of 20 and left 40, width 60 spans bands 2 to 5, and only the working units
            // between them count as hours.
            var newDuration = TimeSpan.FromHours(
                (Utils.TimeScaleCalculator.CountWorkUnits(_taskItem.TimeScaleType, ProposedStart, _originalLeft / _ganttChart.TimeBandWidth, (_originalLeft + newWidth) / _ganttChart.TimeBandWidth, _taskItem.WorkTimeSchedule)));

            // The rounded value is stored, so the end and the duration text always show a snapped
            // duration.
            ProposedDuration = _ganttChart.RoundTimeSpan(newDuration);
        }

        /// <summary>
        /// Gets or sets the duration of resizing.
        /// </summary>
        public TimeSpan ProposedDuration
        {
            get { return _dragDuration; }
            private set
            {
                if (_dragDuration != value)
                {
                    _dragDuration = value;
                    // The string and end properties are computed from this one, so each change
                    // must also notify them or bound labels go stale.
                    OnPropertyChanged("ProposedDuration");
                    OnPropertyChanged("ProposedDurationString");
                    OnPropertyChanged("ProposedEnd");
                    OnPropertyChanged("ProposedEndString");
                }
            }
        }

        /// <summary>
        /// Gets the proposed duration as a string.
        /// </summary>
        public string ProposedDurationString
        {
            get
            {
                // The rounding option of the chart decides which units show up in the text.
                return Utils.DurationFormatter.FormatDuration(ProposedDuration, _ganttChart.GetRoundToOptionsAfterPossibleAutoCalculate());
            }
        }

        /// <summary>
        /// Gets/Sets the proposed start date and time.
        /// </summary>
        public DateTime ProposedStart
        {
            get { return _proposedStart; }
            set
            {
                if (_proposedStart != value)
                {
                    _proposedStart = value;
                    OnPropertyChanged("ProposedStart");
                    OnPropertyChanged("ProposedStartString");
                    // A new start moves the end even when the duration stays the same, so the
                    // derived properties are raised here as well.
                    OnPropertyChanged("ProposedDuration");
                    OnPropertyChanged("ProposedDurationString");
                    OnPropertyChanged("ProposedEnd");
                    OnPropertyChanged("ProposedEndString");
                }
            }
        }

        /// <summary>
        /// Gets the proposed end date and time.
        /// </summary>
        public DateTime ProposedEnd
        {
            get
            {
                // With no schedule the end is plain calendar time; otherwise only working time is
                // added past the start.
                if (_taskItem.WorkTimeSchedule == null)
                {
                    return ProposedStart + ProposedDuration;
                }
                return _taskItem.WorkTimeSchedule.FinishTimeForWorkTime(ProposedStart, ProposedDuration);
            }
        }

        /// <summary>
        /// Gets the proposed end date as a string.
        /// </summary>
        public string ProposedEndString
        {
            get
            {
                return DateTimeToTextConverter.ToText(ProposedEnd);
            }
        }

        /// <summary>
        /// Gets the proposed start date as a string.
        /// </summary>
        public string ProposedStartString
        {
            get
            {
                return DateTimeToTextConverter.ToText(ProposedStart);
            }
        }

    }
}
