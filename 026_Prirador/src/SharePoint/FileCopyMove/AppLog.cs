/*
 * Keeps one run's log: source and target URL and list strings, an operation label and one LogItem
 * entry per item. Init resets the label and the entries so the log can be reused, and Add appends
 * an entry.
 */
using System;
using System.Collections.Generic;

namespace Prirador.SharePoint.FileCopyMove {
    public class AppLog {
        public AppLog() {
            items = new List<LogItem>();
        }

        public string sourceUrl { get; set; }
        public string sourceList { get; set; }
        public string targetUrl { get; set; }
        public string targetList { get; set; }

        public string operation { get; private set; }
        public List<LogItem> items { get; private set; }

        /// <summary>
        /// Clears earlier entries, so a reused log holds only the current operation's items.
        /// </summary>
        public void Init(string op) {
            operation = op;
            items.Clear();
        }

        /// <summary>
        /// Returns the appended entry so the caller can fill in its other fields in place.
        /// </summary>
        public LogItem Add(Guid uniqueId) {
            var item = new LogItem {
                uniqueId = uniqueId
            };
            items.Add(item);
            return item;
        }
    }
}
