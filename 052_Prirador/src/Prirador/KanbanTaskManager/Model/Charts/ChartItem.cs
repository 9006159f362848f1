/*
 * Holds one chart entry: a named, colored total count, plus a per-user breakdown where each
 * ChartItemGroup pairs a user id string with its own count.
 */
using System.Collections.Generic;

namespace Prirador.KanbanTaskManager.Model.Charts
{
    public class ChartItem
    {
        public string color { get; set; }
        public int count { get; set; }
        public List<ChartItemGroup> groups { get; set; }
        public string name { get; set; }
    }

    public class ChartItemGroup
    {
        public string userId { get; set; }
        public int count { get; set; }
    }
}
