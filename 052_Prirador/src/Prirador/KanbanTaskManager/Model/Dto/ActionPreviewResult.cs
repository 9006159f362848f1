/*
 * Result of an action preview, one row per list named by listTitle. Each data entry gives an item
 * id and title with its value before and after the action.
 */
using System.Collections.Generic;

namespace Prirador.KanbanTaskManager.Model.Dto
{
    public class ActionPreviewResult
    {
        public List<ActionPreviewResultRow> rows { get; set; }

        /// <summary>
        /// Both constructors start with empty lists so callers can Add without a null check.
        /// </summary>
        public ActionPreviewResult()
        {
            rows = new List<ActionPreviewResultRow>();
        }
    }

    public class ActionPreviewResultRow
    {
        public List<ActionPreviewResultRowData> data { get; set; }
        public string listTitle { get; set; }

        public ActionPreviewResultRow()
        {
            data = new List<ActionPreviewResultRowData>();
        }
    }

    public class ActionPreviewResultRowData
    {
        public int id { get; set; }
        public string title { get; set; }
        public string before { get; set; }
        public string after { get; set; }
    }
}
