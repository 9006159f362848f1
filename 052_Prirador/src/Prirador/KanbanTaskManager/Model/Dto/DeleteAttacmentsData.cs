/*
 * Names the item and the attachment file names to delete from it.
 */
using System.Collections.Generic;

namespace Prirador.KanbanTaskManager.Model.Dto
{
    public class DeleteAttacmentsData
    {
        public Info itemInfo { get; set; }
        public List<string> names { get; set; }        
    }
}
