/*
 * Follows a drag-resize of one Gantt task bar. On construction it snapshots the task's start, end
 * and duration along with the bar's width and left offset. ResizeTo turns each new bar width into
 * a rounded proposed duration. That proposal is exposed through change-notified properties for
 * binding: the duration, its text, the resulting end and its text, and HasChanged. The tracker
 * must be created while the bar sits inside a GanttControl in the visual tree, because the planner
 * found then supplies the band width and rounding used later.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;



using Prirador.SharePoint.ResourceUtilizationView.Controls.Utils;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    public class TaskResizeTracker : INotifyPropertyChanged
    {
        /// <summary>
        /// GanttTaskItemBar that is being resized
        /// </summary>
        private GanttTaskItemBar m_owner;
       
        /// <summary>
        /// Start, end, duration and original width of the associated task.
        /// </summary>
        /// <remarks>
        /// We need to keep copies of these here to apply a resize change. It is not possible 
        /// to bind directly to the virtualized data, because the mapping from virtual space to 
        /// currently loaded items is complex, we may be moving between planners and because 
        /// the source items may be different objects after an update.
        /// </remarks>
        private DateTime m_originalStart;
        private DateTime m_originalEnd;
        private TimeSpan m_originalDuration;
        private double m_originalWidth;
        private double m_originalLeft; // Used to calculate the x-offset of the element relative to the chart
        /// <summary>
        /// Found once in the constructor by walking up the visual tree; ResizeTo and
        /// ProposedDurationString both rely on it.
        /// </summary>
        private GanttControl m_planner;
        /// <summary>
        /// Written only through the HasChanged setter, so every real change raises a notification.
        /// </summary>
        private bool m_hasChanged;
        private TimeSpan m_proposedDuration;

        private PropertyChangedEventHandler m_propertyChanged;

        /// <summary>
        /// Subscribers are kept in a private delegate field combined and removed by hand, which
        /// OnPropertyChanged invokes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { m_propertyChanged = (PropertyChangedEventHandler)Delegate.Combine(m_propertyChanged, value); }
            remove { m_propertyChanged = (PropertyChangedEventHandler)Delegate.Remove(m_propertyChanged, value); }
        }

        public TaskResizeTracker(GanttTaskItemBar owner)
        {
            m_owner = owner;
            m_originalStart = owner.TaskView.Task.StartTime;
            m_originalEnd = owner.TaskView.Task.EndTime;
            m_originalDuration = owner.TaskView.Task.Duration;
            m_originalWidth = owner.OriginalWidth;
            m_originalLeft = owner.OriginalLeft;
            // Going through the setter matters. The backing field starts at TimeSpan.Zero, so a
            // nonzero original duration raises the notifications once and leaves HasChanged false.
            ProposedDuration = m_originalDuration;
            m_planner = VisualTreeHelpers.FindAncestor<GanttControl>(owner);
        }

        protected virtual void OnPropertyChanged(string name) 
        {
            if (m_propertyChanged != null)
            {
                m_propertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public void ResizeTo(double newWidth)
        {
            // Bar edges are expressed in time bands from the chart origin. For example, a left
            // offset of 200, a new width of 100 and a band width of 50 count work units from band
            // 4 to band 6, anchored at the original start and taken as hours.
            TimeSpan proposedDuration = TimeSpan.FromHours(TimeScaleCalculator.
                CountWorkUnits(m_owner.TimeScaleType,
                                  m_originalStart,
                                  m_originalLeft / m_planner.TimeBandWidth,
                                  (m_originalLeft + newWidth) / m_planner.TimeBandWidth,
                                  m_owner.WorkTimeSchedule));
           
            // Only the rounded value reaches the setter, so small drags that round to the same
            // duration raise no notifications.
            ProposedDuration = m_planner.RoundTimeSpan(proposedDuration);
        }

        public Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data.Task Task
        {
            get { return m_owner.TaskView.Task; }
        }

        public bool HasChanged
        {
            get { return m_hasChanged; }
            private set
            {
                if (m_hasChanged != value)
                {
                    m_hasChanged = value;
                    OnPropertyChanged("HasChanged");
                }
            }
        }

        public TimeSpan ProposedDuration
        {
            get { return m_proposedDuration; }
            private set
            {
                if (m_proposedDuration != value)
                {
                    m_proposedDuration = value;
                    OnPropertyChanged("ProposedDuration");
                    OnPropertyChanged("ProposedDurationString");
                    OnPropertyChanged("ProposedEnd");
                    OnPropertyChanged("ProposedEndString");
                    // The comparison is against the snapshot, so dragging back to a width that
                    // rounds to the original duration resets HasChanged to false.
                    HasChanged = (m_proposedDuration != m_originalDuration);
                }
            }
        }

        public string ProposedDurationString
        {
            get { return DurationFormatter.FormatDuration(m_proposedDuration, m_planner.GetRoundToOptionsAfterPossibleAutoCalculate()); }
        }

        public DateTime ProposedEnd
        {
            get { 
                // Without a schedule, calendar time is added, so a 9:00 start plus 10 hours ends
                // at 19:00. With a schedule, only its working time is counted.
                if (m_owner.WorkTimeSchedule == null)
                    return m_originalStart + m_proposedDuration;
                else
                   return m_owner.WorkTimeSchedule.FinishTimeForWorkTime(m_originalStart, m_proposedDuration);
            }
        }

        public string ProposedEndString
        {
            get { return Converters.DateTimeToTextConverter.ToText(this.ProposedEnd); }
        }

        /// <summary>
        /// A resize never moves the start, so the snapshot is shown.
        /// </summary>
        public string ProposedStartString
        {
            get { return Converters.DateTimeToTextConverter.ToText(this.m_originalStart); }
        }
    }

}
