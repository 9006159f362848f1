/*
 * Keeps an in-memory log of per-item results for one named list. Add creates each LogItem with its
 * unique id and an empty field dictionary and appends it, and Init empties the list so the log can
 * be reused.
 */
using System.Collections.Generic;

namespace Prirador.SharePoint.BulkEdit
{
	public class LogItem
	{
		public string itemType { get; set; }

		public int id { get; set; }

		public System.Guid uniqueId { get; set; }

		public string name { get; set; }

		public string msg { get; set; }

		public string error { get; set; }

		public string errorDetails { get; set; }

		public bool done { get; set; }

		public Dictionary<string, string> fields { get; set; }
	}

	public class AppLog
	{
		public List<LogItem> items { get; private set; }

		public string listName { get; set; }

		public AppLog()
		{
			this.items = new List<LogItem>();
		}

		public void Init()
		{
			items.Clear();
		}

		/// <summary>
		/// Entries are always appended, so two calls with the same Guid give two separate entries.
		/// </summary>
		public LogItem Add(System.Guid uniqueId)
		{
			var item = new LogItem();
			item.uniqueId = uniqueId;
			item.fields = new Dictionary<string, string>();

			this.items.Add(item);

			return item;
		}
	}
}
