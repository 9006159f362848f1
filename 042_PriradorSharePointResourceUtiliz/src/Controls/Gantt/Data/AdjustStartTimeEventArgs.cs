namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data
{
    using System;

    /// <summary>
    /// Event arguments used when the Timeline Start Time needs to be adjusted.
    /// </summary>
    public class AdjustStartTimeEventArgs : EventArgs
    {
        Task task;
        DateTime startTime;

        /// <summary>
        /// Initializes a new instance of the <see cref="AdjustStartTimeEventArgs"/> class.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <param name="startTime">The prospect start time.</param>
        public AdjustStartTimeEventArgs(Task task, DateTime startTime)
        {
            // The task is set only here because its setter is private; handlers may change
            // StartTime alone.
            this.Task = task;
            this.StartTime = startTime;
        }

        /// <summary>
        /// Gets the task.
        /// </summary>
        /// <value>The task.</value>
        public Task Task
        {
            get { return task; }
            private set { task = value; }
        }
        /// <summary>
        /// Gets or sets the start time.
        /// </summary>
        /// <value>The start time.</value>
        public DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }
    }
}
