/*
 * Describes a list field for filtering, copied from a SharePoint SPField or given by name and
 * type, with an option list for multi-choice fields.
 */
namespace Prirador.SharePoint.FilterExpression
{
	using Microsoft.SharePoint;
	using Newtonsoft.Json;

	[System.CLSCompliant(false)]
	public class WhereField
	{
		public WhereField()
		{
		}

		public WhereField(SPField field)
		{
			this.Name = field.InternalName;
			this.DataType = field.TypeAsString;
			this.DisplayName = field.Title;

			// Only multi-choice fields fill SelectItems, with each choice as both value and text;
			// for other fields it stays null.
			if (field is SPFieldMultiChoice)
			{
				SelectItems = new ConditionSelectItemCollection();
				foreach (string si in ((SPFieldMultiChoice)field).Choices)
				{
					SelectItems.Add(new ConditionSelectItem(si, si, string.Empty));
				}
			}
		}

		public WhereField(string name, string dataType)
		{
			this.DataType = dataType;
			this.Name = name;
		}

		public string Name { get; set; }

		public string DisplayName { get; set; }

		public string DataType { get; set; }

		public ConditionSelectItemCollection SelectItems { get; set; }
	}
}
