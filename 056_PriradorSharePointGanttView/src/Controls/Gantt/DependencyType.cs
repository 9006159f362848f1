/*
 * Task dependency kinds with fixed integer values; a default-initialized value is FinishToStart,
 * not None.
 */
namespace Prirador.SharePoint.GanttView.Controls.Gantt
{
    public enum DependencyType
    {
        FinishToStart = 0,
        StartToStart = 1,
        FinishToFinish = 2,
        StartToFinish = 3,
        None = 4
    }
}
