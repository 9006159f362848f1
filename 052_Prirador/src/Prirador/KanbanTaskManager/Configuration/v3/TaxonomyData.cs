/*
 * Extends lookup field data with termSetId, sspId and anchorId strings and a fillIn flag, each
 * serialized under its own name.
 */
namespace Prirador.KanbanTaskManager.Configuration.v3
{
	using System.Runtime.Serialization;

	public class TaxonomyData : LookupFieldData
	{
		[DataMember(Name = "termSetId")]
		public string termSetId { get; set; }

		[DataMember(Name = "sspId")]
		public string sspId { get; set; }

		[DataMember(Name = "anchorId")]
		public string anchorId { get; set; }

		[DataMember(Name = "fillIn")]
		public bool fillIn { get; set; }
	}
}
