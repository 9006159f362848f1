/*
 * Defines the shapes a Kanban board passes around: Item is a card that adds display, date, user,
 * watcher and parent/child data to the column, row, order and Info position it inherits from
 * MoveItem. KanbanTasks carries a whole board as Rows of Columns, a flat subtasks list, a
 * ProcessDates log and board security. NewItem, RowsFilter, TestMessage, DebugRequest, TotalItem
 * and ConfigRequest describe what a caller sends, and TestMessage and DebugRequest each turn their
 * site URL, list ID and item ID into an Info. Constructors pre-create most collections so callers
 * can add to them at once, and the only logic lies in Row.isEmpty and the ToInfo methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;

namespace Prirador.KanbanTaskManager.Model.Dto
{
    /// <summary>
    /// An Item can be passed wherever only a card's position (MoveItem) is needed.
    /// </summary>
    public class Item : MoveItem
    {
        /// <summary>
        /// Pre-creates color, watchers, usersIds, usersLogins and info so callers can add to them
        /// without null checks; labelValues, parent, children, calloutData and cardData stay null
        /// until set.
        /// </summary>
        public Item()
        {
            color = new ItemColor();
            watchers = new List<UserData>();
            usersIds = new List<int>();
            usersLogins = new List<string>();
            info = new Info();
            // Both name arrays have exactly three slots, each starting null, so code filling them
            // must keep to indexes 0 to 2.
            displayName = new string[3];
            displayNameField = new string[3];
        }

        public int authorID { get; set; }

        public Object calloutData { get; set; }
        public Object cardData { get; set; }
        public List<string> labelValues { get; set; }

        public ItemColor color { get; set; }

        public string created { get; set; }
        public string createdSort { get; set; }

        public string[] displayName { get; set; }

        public string[] displayNameField { get; set; }

        public string dueDate { get; set; }
        public string dueDateStr { get; set; }
        public string dueDateField { get; set; }

        public string sortFieldValue { get; set; }

        public int editorID { get; set; }
        public int id { get; set; }

        public ParentItem parent { get; set; }
        public string parentChildRowTitle { get; set; }
        public ChildrenItem children { get; set; }

        public bool isComplited { get; set; }
        public bool isEmpty { get; set; }
        public int commentsCount { get; set; }
        public string uniqId { get; set; }
        public string listID { get; set; }
        public bool isEnable { get; set; }
        public bool isReadOnly { get; set; }

        public string modified { get; set; }
        public string modifiedSort { get; set; }
        public string name { get; set; }
        public List<int> usersIds { get; set; }
        public List<string> usersLogins { get; set; }
        public List<UserData> watchers { get; set; }

        public Object defaultSortValue { get; set; }

        public bool isHidden { get; set; }
        public bool canUnwatch { get; set; }
        public bool useMentionEvent { get; set; }
    }

    public class ParentItem
    {
        public int id { get; set; }
        public string title { get; set; }
        public bool isExternal { get; set; }
    }

    public class ChildrenItem
    {
        /// <summary>
        /// Both counters start at zero, the same as the int default.
        /// </summary>
        public ChildrenItem()
        {
            quantity = quantityComplited = 0;
        }

        public int quantity { get; set; }
        public int quantityComplited { get; set; }
    }

    public class ItemField
    {
        public string name { get; set; }
        public string value { get; set; }
        public Microsoft.SharePoint.SPFieldType type { get; set; }
    }

    public class KanbanTasks
    {
        public KanbanTasks()
        {
            rows = new List<Row>();
            subtasks = new List<Item>();
            // The log starts with one entry, "Start " followed by the local time at construction,
            // formatted by the current culture through the interpolated string.
            ProcessDates = new List<string> { $"Start {DateTime.Now}" };
            BoardSec = new BoardSecurity();
        }

        public List<Row> rows { get; set; }
        public List<Item> subtasks { get; set; }
        public List<string> ProcessDates { get; set; }
        public BoardSecurity BoardSec { get; set; }
        public string TaskTemplate { get; set; }
    }
    /// <summary>
    /// Holds only position data; unlike in Item, info is not pre-created here and stays null until
    /// set.
    /// </summary>
    public class MoveItem
    {
        public string columnValue { get; set; }
        public string rowValue { get; set; }
        public string rowName { get; set; }
        public Info info { get; set; }
        public double order { get; set; }
    }

    /// <summary>
    /// values holds name, value and SharePoint field type triples for the given item, list and
    /// site; it is not pre-created, so it is null unless supplied.
    /// </summary>
    public class NewItem
    {
        public int itemID { get; set; }
        public string listID { get; set; }
        public string siteURL { get; set; }
        public List<ItemField> values { get; set; }
    }

    public class Row
    {
        public Row()
        {
            columns = new List<Column>();
        }

        public bool IsDefault { get; set; }
        public string Value { get; set; }
        public List<Column> columns { get; set; }

        /// <summary>
        /// True only when columns exist and together hold no items; a null columns list yields
        /// false, not true.
        /// </summary>
        public bool isEmpty
        {
            get
            {
                if (columns == null)
                {
                    return false;
                }
                else
                {
                    // Flattens every column's items and counts them, e.g. columns holding 0 and 3
                    // items give 3, so isEmpty is false.
                    int num = columns.SelectMany((Column a) => a.items).Count();
                    return num == 0;
                }
            }
        }
    }

    public class RowsFilter
    {
        public FilterData filter { get; set; }
        public ConnectionFilter connection { get; set; }
        public string part { get; set; }
        public string searchKey { get; set; }
    }

    public class TestMessage
    {
        public int itemID { get; set; }
        public string listID { get; set; }
        public string siteURL { get; set; }
        public NotificationRuleType type { get; set; }

        /// <summary>
        /// Copies only site URL, list ID and item ID into a new Info; type is not carried over.
        /// </summary>
        public Info ToInfo()
        {
            return new Info
            {
                siteURL = siteURL,
                listID = listID,
                itemID = itemID
            };
        }
    }

    public class DebugRequest
    {
        public string listID { get; set; }
        public string siteURL { get; set; }

        public Info ToInfo()
        {
            return new Info
            {
                siteURL = siteURL,
                listID = listID,
                itemID = 0 //Fake id, cause the ToInfo needs int.
            };
        }
    }

    public class DebugData
    {
        public DebugData()
        {
            DataEventReceivers = new List<string>();
        }

        public List<string> DataEventReceivers { get; set; }
    }

    public class ErrorMsgData
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// Identifies one cell to total by its row value and column index within the board named by
    /// boardID.
    /// </summary>
    public class TotalItem
    {
        public string row { get; set; }
        public int columnIndex { get; set; }
        public string boardID { get; set; }
        //For filter when calc total
        public FilterData filter { get; set; }
    }

    /// <summary>
    /// With DataContract, only DataMember-marked properties are serialized, under the camel-cased
    /// names given, so keys such as webUrl map onto the Pascal-case properties.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class ConfigRequest
    {
        [System.Runtime.Serialization.DataMember(Name = "webUrl")]
        public string WebUrl { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "sourceUrl")]
        public string SourceUrl { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "webPartID")]
        public string WebPartID { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "pageURL")]
        public string PageURL { get; set; }
    }

    public class URLData
    {
        public string description { get; set; }
        public string url { get; set; }
    }
}
