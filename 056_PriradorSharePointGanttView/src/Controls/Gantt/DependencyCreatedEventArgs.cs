/*
 * Carries a newly created dependency line to event handlers; the line is set once by the internal
 * constructor and is read-only afterwards.
 */
using System;

namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    class DependencyCreatedEventArgs : EventArgs
    {
        private GanttDependencyLine mDependency;
        internal DependencyCreatedEventArgs(GanttDependencyLine dependency)
        {
            Dependency = dependency;
        }
        public GanttDependencyLine Dependency
        {
            get
            {
                return mDependency;
            }
            private set
            {
                mDependency = value;
            }
        }
    }
}
