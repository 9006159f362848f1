/*
 * Describes a filterable field by internal name, display title and type string. The SPField
 * constructor copies these from the field and, for multi-choice fields, adds select items whose
 * value and text are both the choice string. The other constructors leave DisplayName and
 * SelectItems unset.
 */
using System;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.FilterExpression
{
	[CLSCompliant(false)]
	public class WhereField
	{
		public string Name { get; set; }

		public string DisplayName { get; set; }

		public string DataType { get; set; }

		public ConditionSelectItemCollection SelectItems { get; set; }

		public WhereField()
		{
		}

		public WhereField(SPField field)
		{
			Name = field.InternalName;
			DataType = field.TypeAsString;
			DisplayName = field.Title;

			// Single-choice fields also match here, since SPFieldChoice derives from
			// SPFieldMultiChoice.
			if (field is SPFieldMultiChoice)
			{
				SelectItems = new ConditionSelectItemCollection();

				foreach (string name in ((SPFieldMultiChoice)field).Choices)
				{
					SelectItems.Add(new ConditionSelectItem(name, name, String.Empty));
				}
			}
		}

		public WhereField(string name, string dataType)
		{
			this.DataType = dataType;
			this.Name = name;
		}
	}
}
