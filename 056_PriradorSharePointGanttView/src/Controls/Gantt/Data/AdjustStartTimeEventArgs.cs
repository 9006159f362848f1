/*
 * Carries a task and a proposed start time as event data. The task is fixed when the object is
 * built, but StartTime stays writable, so a handler can replace the time it received.
 */
using System;

namespace Prirador.SharePoint.GanttView.Controls.Gantt.Data
{
    public class AdjustStartTimeEventArgs : EventArgs
    {
       
        private Task _task;
  
        private DateTime _startTime;

        public AdjustStartTimeEventArgs(Task task, DateTime time)
        {
            Task = task;
            StartTime = time;
        }

        public Task Task
        {
            get { return _task; }
            private set
            {
                _task = value;
            }
        }

        public DateTime StartTime
        {
            get { return _startTime; }
            set
            {
                _startTime = value;
            }
        }
    }
}
