/*
 * Data contract naming a field to aggregate per column, and whether to sum or average it.
 */
using System.Runtime.Serialization;

namespace Prirador.KanbanTaskManager.Model
{
	public enum AggregateFunction
	{
		Sum,
        Average
	}

	[DataContract]
	[KnownType(typeof(AggregateFunction))]
	public class AggregationDefinition
	{
        [DataMember(Name = "name")]
		public string Name { get; set; }

		[DataMember(Name = "fieldName")]
		public string FieldInternalName { get; set; }

		/// <summary>
		/// Defaults to Sum, the zero value, when unset.
		/// </summary>
		[DataMember(Name = "func")]
		public AggregateFunction Function { get; set; }
	}
}
