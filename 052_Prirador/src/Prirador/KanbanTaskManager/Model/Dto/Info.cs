/*
 * Locates a list item by ID and unique ID, together with its list ID and site URL.
 */
namespace Prirador.KanbanTaskManager.Model.Dto
{
    public class Info
    {
        public int itemID { get; set; }
        public string itemUniqID { get; set; }
        public string listID { get; set; }
        public string siteURL { get; set; }
    }
}
