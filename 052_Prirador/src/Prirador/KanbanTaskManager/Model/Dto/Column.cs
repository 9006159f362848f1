/*
 * A board column: the value it matches and its items, which start as an empty list.
 */
using System.Collections.Generic;

namespace Prirador.KanbanTaskManager.Model.Dto
{
    public class Column
    {
        public string Value { get; set; }
        public List<Item> items { get; set; }

        public Column()
        {
            items = new List<Item>();
        }
    }
}
