/*
 * Two permission flags: changing board settings, and adding new items.
 */
namespace Prirador.KanbanTaskManager.Model.Dto
{
    public class BoardSecurity
    {
        public bool CanChangeSettings { get; set; }
        public bool CanAddNew { get; set; }
    }
}
