/*
 * A List of TaskViewModel items that adds no members of its own.
 */
using System.Collections.Generic;
using Prirador.SharePoint.GanttView.Services.Lists;

namespace Prirador.SharePoint.GanttView.ViewModels
{
    class TasksCollectionByOutlineNumber : List<TaskViewModel>
    {
    }
}
