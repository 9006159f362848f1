using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    /// <summary>
    /// Representation ouf time interval which is used to categorize tasks
    /// </summary>
    public class TaskInterval
    {
        /// <summary>
        /// Gets or sets a time interval start
        /// </summary>
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Gets or sets a time interval end
        /// </summary>
        public DateTime EndTime { get; set; }
        /// <summary>
        /// Gets or sets a time interval middle
        /// </summary>
        public DateTime MiddleTime { get; set; }

        /// <summary>
        /// Tasks for this time interval
        /// </summary>
        public List<Task> Tasks { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public TaskInterval()
        {
            // MinValue marks the midpoint as not yet computed. SpansMiddle fills it in on first
            // use.
            this.MiddleTime = DateTime.MinValue;
            this.Tasks = new List<Task>();
        }

        /// <summary>
        /// Returns true only when the range strictly straddles the interval's midpoint. A range
        /// that merely touches the midpoint does not count.
        /// </summary>
        internal bool SpansMiddle(DateTime dtStart, DateTime dtEnd)
        {
            // The midpoint is cached after the first call, so changing StartTime or EndTime later
            // leaves it stale. An interval that really starts at MinValue with zero length would
            // recompute it every time.
            if (this.MiddleTime == DateTime.MinValue)
            {
                // Half the length in seconds. For 08:00 to 12:00 that is 7200 s, giving a middle
                // of 10:00.
                var ts = (this.EndTime - this.StartTime).TotalSeconds / 2;
                this.MiddleTime = this.StartTime.AddSeconds(ts);
            }
            return (dtStart < this.MiddleTime && dtEnd > this.MiddleTime);
        }

        /// <summary>
        /// Returns all interval info in string.
        /// Used only for debuging
        /// </summary>
        /// <returns>Task info in string</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // The "s" format is sortable ISO style, like "2024-01-05T08:00:00", which keeps the
            // debug output unambiguous.
            sb.AppendFormat("[{0:s}:{1:s}", this.StartTime, this.EndTime);
            foreach(Task task in Tasks)
            {
                sb.Append(',');
                sb.Append(task.TaskName);
            }
            sb.Append(']');
            return sb.ToString();
        }
    }
}
