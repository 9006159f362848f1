/*
 * Data contracts for the version 2 board configuration. Each property maps to a camel-case JSON
 * member through its DataMember Name. The C# property names can change freely, but changing a Name
 * stops stored configurations from mapping onto that property. The KnownType attributes list the
 * nested types the serializer must accept.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Prirador.KanbanTaskManager.Configuration;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;

namespace Prirador.KanbanTaskManager.Configuration.v2;

/// <summary>
/// One aggregate shown for a column; the stored "fieldName" member fills FieldInternalName.
/// </summary>
[DataContract]
[KnownType(typeof(AggregateFunction))]
public class AggregationDefinition
{
	[DataMember(Name = "name")]
	public string Name { get; set; }

	[DataMember(Name = "fieldName")]
	public string FieldInternalName { get; set; }

	[DataMember(Name = "func")]
	public AggregateFunction Function { get; set; }
}
/// <summary>
/// Holds a structured CamlCondition and also separate field, condition and value strings, each as
/// its own JSON member.
/// </summary>
[DataContract]
public class BodyColorDefinition
{
	[DataMember(Name = "camlCondition")]
	public CamlCondition CamlCondition { get; set; }

	[DataMember(Name = "color")]
	public string Color { get; set; }

	[DataMember(Name = "fieldName")]
	public string FieldName { get; set; }

	[DataMember(Name = "condition")]
	public string Condition { get; set; }

	[DataMember(Name = "value")]
	public string Value { get; set; }
}
/// <summary>
/// This condition carries only a field, a value and an operator, with no block or group numbering.
/// </summary>
[DataContract]
[KnownType(typeof(Prirador.KanbanTaskManager.Entities.FieldInfo))]
public class CamlCondition
{
	[DataMember(Name = "field")]
	public Prirador.KanbanTaskManager.Entities.FieldInfo Field { get; set; }

	[DataMember(Name = "value")]
	public string Value { get; set; }

	[DataMember(Name = "operator")]
	public string Operator { get; set; }
}
[DataContract]
[KnownType(typeof(AggregationDefinition))]
public class ColumnDefinition
{
	[DataMember(Name = "name")]
	public string Name { get; set; }

	/// <summary>
	/// The limits and the width are nullable, so a member that is absent from the JSON stays null
	/// rather than becoming 0.
	/// </summary>
	[DataMember(Name = "itemCount")]
	public int? ItemCount { get; set; }

	[DataMember(Name = "value")]
	public string Value { get; set; }

	[DataMember(Name = "wipLimit")]
	public int? WipLimit { get; set; }

	[DataMember(Name = "aggregates")]
	public List<AggregationDefinition> Aggregates { get; set; }

	[DataMember(Name = "relativeWidth")]
	public int? RelativeWidth { get; set; }
}
/// <summary>
/// A named filter whose conditions are stored as a list, with a flag that turns the filter on or
/// off.
/// </summary>
[DataContract]
[KnownType(typeof(CamlCondition))]
[KnownType(typeof(Prirador.KanbanTaskManager.Entities.FieldInfo))]
public class FilterDefinition
{
	[DataMember(Name = "name")]
	public string Name { get; set; }

	[DataMember(Name = "conditions")]
	public List<CamlCondition> Conditions { get; set; }

	[DataMember(Name = "isEnable")]
	public bool IsEnable { get; set; }

	[DataMember(Name = "field")]
	public Prirador.KanbanTaskManager.Entities.FieldInfo Field { get; set; }
}
[DataContract]
public class ItemColor
{
	[DataMember(Name = "borderColor")]
	public string BorderColor { get; set; }

	[DataMember(Name = "bodyColor")]
	public string BodyColor { get; set; }

	[DataMember(Name = "fontColor")]
	public string FontColor { get; set; }
}
/// <summary>
/// Colours cards by a single date field when IsEnable is set.
/// </summary>
[DataContract]
public class OverdueDefinition
{
	[DataMember(Name = "fieldName")]
	public string FieldName { get; set; }

	[DataMember(Name = "color")]
	public string Color { get; set; }

	[DataMember(Name = "isEnable")]
	public bool IsEnable { get; set; }
}
/// <summary>
/// The field that splits the board into lanes, the lane list, and whether cards may be dragged
/// between lanes.
/// </summary>
[DataContract]
[KnownType(typeof(Prirador.KanbanTaskManager.Entities.FieldInfo))]
public class SwimlaneCollection
{
	[DataMember(Name = "field")]
	public Prirador.KanbanTaskManager.Entities.FieldInfo Field { get; set; }

	[DataMember(Name = "lanes")]
	public List<SwimlaneDefinition> Lanes { get; set; }

	[DataMember(Name = "allowDrag")]
	public bool AllowDrag { get; set; }
}
