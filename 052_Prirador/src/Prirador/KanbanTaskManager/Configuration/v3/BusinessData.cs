/*
 * Extends lookup field data with two string members, serialized under the names systemName and
 * nameSpace.
 */
namespace Prirador.KanbanTaskManager.Configuration.v3
{
	using System.Runtime.Serialization;

	public class BusinessData : LookupFieldData
	{
		[DataMember(Name = "systemName")]
		public string systemName { get; set; }

		[DataMember(Name = "nameSpace")]
		public string nameSpace { get; set; }
	}
}
