namespace Prirador.KanbanTaskManager.Model.Dto
{
    /// <summary>A task (the item in siteURL, listID, itemID) and the task to join it to.</summary>
    public class JoinTaskData
    {
        public string siteURL { get; set; }
        public string listID { get; set; }
        public int itemID { get; set; }
        public int? taskID { get; set; }

        internal Info ToInfo() { return new Info { siteURL = siteURL, listID = listID, itemID = itemID }; }
    }

    public class IsSubtaskResult
    {
        public string Message { get; set; }
        public bool? IsSubtask { get; set; }
        public int? ParentID { get; set; }
    }
}
