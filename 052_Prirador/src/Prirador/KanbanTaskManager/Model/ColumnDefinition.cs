/*
 * Data contract for one board column: its label, the value it matches, an optional item count and
 * WIP limit, and its aggregates.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Model
{
	[DataContract]
	[KnownType(typeof(AggregationDefinition))]
	public class ColumnDefinition
	{
        [DataMember(Name = "name")]
		public string Name { get; set; }

        /// <summary>
        /// Nullable, so a missing count stays distinct from zero.
        /// </summary>
        [DataMember(Name = "itemCount")]
		public int? ItemCount { get; set; }

        [DataMember(Name = "value")]
		public string Value { get; set; }

        [DataMember(Name = "wipLimit")]
		public int? WipLimit { get; set; }

		[DataMember(Name = "aggregates")]
		public List<AggregationDefinition> Aggregates { get; set; }
	}
}
