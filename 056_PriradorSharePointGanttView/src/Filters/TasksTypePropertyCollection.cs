/*
 * Filterable property list for TaskInfo, with its own GlobalProperties.
 */
namespace Prirador.SharePoint.GanttView.Filters
{
    public class TasksTypePropertyCollection : TypePropertyCollection<Controls.Gantt.TaskInfo>
    {

    }
}
