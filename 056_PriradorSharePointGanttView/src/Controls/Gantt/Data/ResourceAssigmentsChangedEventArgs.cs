/*
 * Event data that names a task, lists its resource assignments and carries the
 * IsTaskFromTaskDependencies flag. The constructor sets Assignments to an empty list, so readers
 * get a list rather than null unless someone assigns null later. All three properties stay
 * writable after construction, so any holder of the object can change them.
 */
using System.Collections.Generic;
using System;

namespace Prirador.SharePoint.GanttView.Controls.Gantt.Data
{
    internal class ResourceAssigmentsChangedEventArgs : EventArgs
    {
        public ResourceAssigmentsChangedEventArgs(string taskName, bool isTaskFromTaskDependencies)
        {
            this._assignments = new List<ResourceAssignment>();
            this._taskName = taskName;
            this._isTaskFromTaskDependencies = isTaskFromTaskDependencies;
        }

        private string _taskName;
        private IList<ResourceAssignment> _assignments;
        private bool _isTaskFromTaskDependencies;

        /// <summary>
        /// Gets or sets the task name.
        /// </summary>
        /// <value>The task name.</value>
        public string TaskName
        {
            get { return _taskName; }
            set { _taskName = value; }
        }

        /// <summary>
        /// Gets or sets the task assignments.
        /// </summary>
        /// <value>The task assignments.</value>
        public IList<ResourceAssignment> Assignments
        {
            get { return _assignments; }
            set { _assignments = value; }
        }

        public bool IsTaskFromTaskDependencies
        {
            get { return _isTaskFromTaskDependencies; }
            set { _isTaskFromTaskDependencies = value; }
        }
    }
}
