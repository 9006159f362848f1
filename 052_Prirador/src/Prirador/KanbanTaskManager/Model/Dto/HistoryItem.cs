/*
 * Describes one version in an item's history: identity, version label, current flag, author and
 * changed values. Creation time is held as display strings and as a DateTime that only this
 * assembly can set.
 */
using System;
using System.Collections.Generic;

namespace Prirador.KanbanTaskManager.Model.Dto
{
    public class HistoryItem
    {
        public int itemId { get; set; }
        public string UniqueID { get; set; }
        public string Title { get; set; }
        public int VersionId { get; set; }
        public string VersionLabel { get; set; }
        public bool IsCurrentVersion { get; set; }
        public string Created { get; set; }
        public string CreatedHours { get; set; }
        public string CreatedBy { get; set; }
        public Dictionary<string, string> ChangeValues { get; set; }       
        public DateTime CreatedDate { get; internal set; }
    }
}
