/*
 * Event data carrying one GanttDependencyLine, set in the internal constructor and read-only
 * afterwards.
 */
namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt
{
    using System;

    internal class DependencyLineEventArgs : EventArgs
    {
        internal DependencyLineEventArgs(GanttDependencyLine dependencyLine)
        {
            this.DependencyLine = dependencyLine;
        }

        public GanttDependencyLine DependencyLine { get; private set; }
    }
}
