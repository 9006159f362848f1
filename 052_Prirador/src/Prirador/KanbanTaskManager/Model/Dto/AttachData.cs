/*
 * One attachment: its file name, its link, and whether it is an image.
 */
namespace Prirador.KanbanTaskManager.Model.Dto
{
    public class AttachData
    {
        public string name { get; set; }
        public string url { get; set; }
        public bool isImage { get; set; }
    }
}
