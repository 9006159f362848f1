/*
 * Describes a field usable in a where clause: internal name, type string, display title and, for
 * choice fields, the selectable values.
 */
using System;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.FilterExpression
{
    [CLSCompliant(false)]
    public class WhereField
    {
        private string _name;
        private string _disp;
        private string _type;
        private ConditionSelectItemCollection _items;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string DisplayName
        {
            get { return _disp; }
            set { _disp = value; }
        }

        public string DataType
        {
            get { return _type; }
            set { _type = value; }
        }

        public ConditionSelectItemCollection SelectItems
        {
            get { return _items; }
            set { _items = value; }
        }


        public WhereField() { }

        /// <summary>
        /// Copies the internal name, type name and title. SPFieldChoice derives from
        /// SPFieldMultiChoice, so single and multi choice fields both fill SelectItems, each choice
        /// serving as both value and text. Other fields leave it null.
        /// </summary>
        public WhereField(SPField field)
        {
            this.Name = field.InternalName;
            this.DataType = field.TypeAsString;
            this.DisplayName = field.Title;
            if (field is SPFieldMultiChoice)
            {
                this.SelectItems = new ConditionSelectItemCollection();
                foreach (string s in ((SPFieldMultiChoice)field).Choices)
                {
                    this.SelectItems.Add(new ConditionSelectItem(s, s, String.Empty));
                }
            }
        }

        /// <summary>
        /// DisplayName and SelectItems stay null.
        /// </summary>
        public WhereField(string name, string type)
        {
            this.DataType = type;
            this.Name = name;
        }
    }
}
