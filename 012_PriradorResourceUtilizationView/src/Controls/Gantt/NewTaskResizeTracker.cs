/*
 * Tracks the start, duration and end proposed while a new task bar is dragged out on the chart,
 * and raises PropertyChanged so bound text follows the drag. The start comes from an x position
 * through the chart's time lookup and the control's rounding. ResizeTo turns a dragged width into
 * working hours. The end is the start plus that duration, counted on the bar's work schedule when
 * it has one.
 */
using System;
using System.ComponentModel;
using Prirador.ResourceUtilization.View.Controls.Utils;

namespace Prirador.ResourceUtilization.View.Controls.Gantt
{
    public class NewTaskResizeTracker : INotifyPropertyChanged
    {
        private DateTime m_dtProposedStart;
        private double m_OriginalLeft;
        private double m_OriginalWidth;
        private TimeSpan m_ProposedDuration;
        private GanttControl m_ViewModel;
        private TimeSpan m_WorkTimeDeltaOfStart;
        private GanttTaskItemBar m_Bar;
        public event PropertyChangedEventHandler PropertyChanged;

        public NewTaskResizeTracker(GanttTaskItemBar bar, double startPosition)
        {
            m_Bar = bar;
            // The bar must sit inside a GanttControl in the visual tree, because SetStartPoint
            // below needs the control right away.
            m_ViewModel = VisualTreeUtils.FindAncestor<GanttControl>(bar);
            m_WorkTimeDeltaOfStart = TimeSpan.Zero;
            m_OriginalWidth = bar.OriginalWidth;
            m_OriginalLeft = bar.OriginalLeft;
            SetStartPoint(startPosition);
            // m_WorkTimeDeltaOfStart is only ever set to zero, so a new tracker starts with zero
            // duration. Because the field already holds zero, no change is raised.
            ProposedDuration = m_WorkTimeDeltaOfStart;
        }

        protected virtual void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public void SetStartPoint(double startPosition)
        {
            // Converts the position to a time and then rounds it with the control, so
            // ProposedStart lands on the control's rounding step.
            ProposedStart = m_ViewModel.RoundTime(m_ViewModel.GanttChart.GetTimeAtPosition(startPosition));
        }

        public void ResizeTo(double newWidth)
        {
            // The width tells us how many total hours (including non-work time) were
            // spanned by the dragging. We need to know how many actual hours were involved.
            TimeSpan totalHours = TimeSpan.FromHours(Utils.TimeScaleCalculator.CountWorkUnits(m_Bar.TimeScaleType, ProposedStart, m_OriginalLeft / m_ViewModel.TimeBandWidth, (m_OriginalLeft + newWidth) / m_ViewModel.TimeBandWidth, m_Bar.WorkTimeSchedule));
            // Positions are divided by TimeBandWidth to get band offsets, measured from the bar's
            // original left rather than the start point. Example: original left 100, width 50 and
            // band width 25 give bands 4 to 6, and their working hours become the raw duration
            // that the control then rounds.
            ProposedDuration = m_ViewModel.RoundDuration(totalHours);
        }

        public DateTime ProposedEnd
        {
            get
            {
                // Without a schedule, the end is plain addition: 9:00 plus 8 hours is 17:00. With
                // a schedule, AddWorkTime places the end by counting working time from the start.
                if (m_Bar.WorkTimeSchedule == null)
                {
                    return ProposedStart + ProposedDuration;
                }
                else
                {
                    return m_Bar.WorkTimeSchedule.AddWorkTime(ProposedStart, ProposedDuration);
                }
            }
        }

        public string ProposedEndString
        {
            get { return Converters.DateTimeToTextConverter.ToText(ProposedEnd); }
        }

        public TimeSpan ProposedDuration
        {
            get { return m_ProposedDuration; }
            // Private, so only ResizeTo and the constructor set it. It also notifies the end
            // properties, because ProposedEnd is derived from the duration.
            private set
            {
                if (m_ProposedDuration != value)
                {
                    m_ProposedDuration = value;
                    OnPropertyChanged("ProposedDuration");
                    OnPropertyChanged("ProposedDurationString");
                    OnPropertyChanged("ProposedEnd");
                    OnPropertyChanged("ProposedEndString");
                }
            }
        }

        public string ProposedDurationString
        {
            get { return Utils.DurationFormatter.FormatDuration(ProposedDuration, m_ViewModel.GetRoundToOption()); }
        }

        public DateTime ProposedStart
        {
            get { return m_dtProposedStart; }
            set
            {
                // Notifies every derived property, because the end is computed from the start.
                if (m_dtProposedStart != value)
                {
                    m_dtProposedStart = value;
                    OnPropertyChanged("ProposedStart");
                    OnPropertyChanged("ProposedStartString");
                    OnPropertyChanged("ProposedDuration");
                    OnPropertyChanged("ProposedDurationString");
                    OnPropertyChanged("ProposedEnd");
                    OnPropertyChanged("ProposedEndString");
                }
            }
        }

        public string ProposedStartString
        {
            get { return Converters.DateTimeToTextConverter.ToText(ProposedStart); }
        }
    }
}
