/*
 * Holds a file's bytes and name; Length is set independently of FileBytes.
 */
namespace Prirador.KanbanTaskManager.Configuration
{
    public class ResultFile
    {
        public byte[] FileBytes { get; set; }
        public string FileName { get; set; }
        public int Length { get; set; }
    }
}
