/*
 * Describes a list field for building a filter: its internal name, display title, type name and,
 * for choice fields, the selectable choices.
 */
using System;
using Microsoft.SharePoint;
using Prirador.SharePoint;
using Prirador.SharePoint.FilterExpression;

namespace Prirador.SharePoint.FilterExpression
{
    [System.CLSCompliant(false)]
    public class WhereField
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string DataType { get; set; }
        public ConditionSelectItemCollection SelectItems { get; set; }

        public WhereField()
        { }

        public WhereField(SPField field)
        {
            this.Name = field.InternalName;
            this.DataType = field.TypeAsString;
            this.DisplayName = field.Title;

            // SPFieldChoice derives from SPFieldMultiChoice, so single-choice fields also enter
            // here, and each choice string is passed as both of the first two item arguments.
            // Other field types leave SelectItems null.
            if (field is Microsoft.SharePoint.SPFieldMultiChoice)
            {
                this.SelectItems = new ConditionSelectItemCollection();
                foreach (var choice in ((SPFieldMultiChoice)field).Choices)
                    SelectItems.Add(new ConditionSelectItem(choice, choice, string.Empty));
            }
        }
        /// <summary>
        /// DisplayName and SelectItems stay null with this constructor.
        /// </summary>
        public WhereField(string name, string dataType)
        {
            this.DataType = dataType;
            this.Name = name;
        }
    }
}
