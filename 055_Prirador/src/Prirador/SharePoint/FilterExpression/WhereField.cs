using System;

namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// Describes a list field available to filter conditions.
    /// </summary>
    [CLSCompliant(false)]
    public class WhereField
    {
        private string _name;
        private string _displayName;
        private string _dataType;
        /// <summary>
        /// Null unless the field is a multi-choice field.
        /// </summary>
        private ConditionSelectItemCollection _selectItems = null;

        /// <summary>
        /// Gets or sets the condition name.
        /// </summary>
        /// <value>The condition name.</value>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Gets or sets the condition display name.
        /// </summary>
        /// <value>The condition display name.</value>
        public string DisplayName
        {
            get
            {
                return _displayName;
            }
            set
            {
                _displayName = value;
            }
        }
        /// <summary>
        /// Gets or sets the data type.
        /// </summary>
        /// <value>The data type.</value>
        public string DataType
        {
            get { return _dataType; }
            set { _dataType = value; }
        }

        /// <summary>
        /// Gets or sets the select items.
        /// </summary>
        /// <value>The select items.</value>
        public ConditionSelectItemCollection SelectItems
        {
            get { return _selectItems; }
            set { _selectItems = value; }
        }

        public WhereField() { }
        /// <summary>
        /// SPFieldChoice derives from SPFieldMultiChoice, so single-choice fields also get their
        /// choices as select items; each choice text serves as both value and display text.
        /// </summary>
        public WhereField(Microsoft.SharePoint.SPField fld)
        {
            this.Name = fld.InternalName;
            this.DataType = fld.TypeAsString;
            this.DisplayName = fld.Title;
            if (fld is Microsoft.SharePoint.SPFieldMultiChoice)
            {
                this.SelectItems = new ConditionSelectItemCollection();
                foreach (string ch in ((Microsoft.SharePoint.SPFieldMultiChoice)fld).Choices)
                {
                    this.SelectItems.Add(new ConditionSelectItem(ch, ch, string.Empty));
                }
            }
        }
        /// <summary>
        /// DisplayName stays null with this constructor.
        /// </summary>
        public WhereField(string key, string dataType)
        {
            this.DataType = dataType;
            this.Name = key;
        }
    }
}
