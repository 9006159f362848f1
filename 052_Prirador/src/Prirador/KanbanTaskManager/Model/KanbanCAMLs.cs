/*
 * Builds the CAML fragments that the board sends to the client as JSON. Configure walks the board
 * configuration once and appends one column match and one item limit per column definition. It
 * then wraps each required field name as a FieldRef inside ViewFields, and sets an order clause on
 * the "Order" field when sorting is allowed. ToJson is meant to run after Configure; before that,
 * the lists are empty and ViewFields and OrderClause are null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Prirador.KanbanTaskManager.Configuration;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Helpers;

namespace Prirador.KanbanTaskManager.Model
{
    [DataContract]
    internal class KanbanCAMLs
    {
        [DataMember(Name = "columnCamls")]
        public List<string> ColumnCamls { get; set; }

        [DataMember(Name = "rowCamls")]
        public List<string> RowCamls { get; set; }

        [DataMember(Name = "filterCamls")]
        public List<string> FilterCamls { get; set; }

        [DataMember(Name = "viewFields")]
        public string ViewFields { get; set; }

        [DataMember(Name = "orderClause")]
        public string OrderClause { get; set; }

        [DataMember(Name = "limits")]
        public List<int> Limits { get; set; }

        public KanbanCAMLs()
        {
            ColumnCamls = new List<string>();
            RowCamls = new List<string>();
            FilterCamls = new List<string>();
            Limits = new List<int>();
        }

        /// <summary>
        /// Configure appends to the lists created in the constructor rather than replacing them, so
        /// a second call adds a duplicate set of entries.
        /// </summary>
        internal void Configure(Configuration.KanbanConfig config)
        {
            Guard.ThrowIfNull(config, "Config");

            foreach (var column in config.Configuration.ColumnDefinitions)
            {
                // ColumnCamls and Limits are filled in the same loop, so index i of each list
                // belongs to the same column.
                ColumnCamls.Add(column.BuildColumnMatch(config.Configuration.ColumnFieldName));
                // A count of zero or less means there is no cap. For example, ItemCount 0 gives
                // int.MaxValue, while ItemCount 5 gives 5.
                Limits.Add(column.ItemCount <= 0 ? int.MaxValue : column.ItemCount);
            }

            foreach (var filter in config.Configuration.Filters)
            {
            }

            if (config.Configuration.Swimlanes.Field != null)
            {
                foreach (SwimlaneDefinition swimlane in config.Configuration.Swimlanes.Lanes)
                {
                }
            }

            // Each required field name becomes one FieldRef, and all of them go into a single
            // ViewFields element, in the order GetRequiredFieldNames returns them.
            List<string> fields = config.Configuration.GetRequiredFieldNames();
            List<string> viewFields = new List<string>();
            foreach (var fieldName in fields)
            {
                viewFields.Add(CAML.FieldRef(fieldName));
            }
            ViewFields = CAML.ViewFields(viewFields.ToArray());

            // When sorting is off, OrderClause stays null and is serialized that way.
            if (config.Configuration.AllowSorting)
            {
                OrderClause = CAML.OrderBy(new OrderByField[] { new OrderByField("Order") });
            }
        }

        internal string ToJson()
        {
            return SerializeHelper.Serialize(this, null);
        }
    }
}
