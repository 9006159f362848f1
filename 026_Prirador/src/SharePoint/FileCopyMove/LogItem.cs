/*
 * Holds one log entry: the item's type, numeric id, unique id, name, message, error text and
 * details, and done and error flags, all set freely by callers.
 */
using System;

namespace Prirador.SharePoint.FileCopyMove {
    public class LogItem {
        public string itemType { get; set; }

        public int id { get; set; }

        public Guid uniqueId { get; set; }

        public string name { get; set; }

        public string msg { get; set; }

        public string error { get; set; }

        public string errorDetails { get; set; }

        public bool done { get; set; }

        public bool hasErrors { get; set; }
    }
}
