/*
 * Carries parallel lists of subtask titles and statuses for the subtask header.
 */
using System.Collections.Generic;

namespace Prirador.KanbanTaskManager.Model.Dto
{
    public class KanbanSubTasksHeader
    {
        public List<string> Titles { get; set; }
        public List<string> Statuses { get; set; }
    }
}
