/*
 * Holds one selectable condition for a filter element: a key and display name, an optional
 * description, its ConditionElementType, an optional custom control path and type, and a
 * ConditionSelectItemCollection of choices used by select-type conditions. It is a plain data
 * holder with no validation; each constructor fills a subset of the properties and leaves the rest
 * null or default.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;


namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// Marked serializable because FilterExpressionNode, also serializable, stores one in its
    /// Condition field.
    /// </summary>
    [Serializable]
    public class ConditionElement
    {
        private string _key;
        private string _name;
        private string _description;
        private ConditionElementType _type;
        private string _customControlPath;
        private string _customControlType;
        private ConditionSelectItemCollection _items;
        public ConditionElement()
        {
        }

        public ConditionElement(ConditionElementType type, string key)
        {
            Type = type;
            Key = key;
        }

        public ConditionElement(ConditionElementType type, string key, string name, string description)
        {
            Type = type;
            Key = key;
            Name = name;
            Description = description;
        }

        /// <summary>
        /// The collection is stored by reference, so later changes to coll show through Items.
        /// </summary>
        public ConditionElement(ConditionElementType type, string key, string name, string description, ConditionSelectItemCollection coll)
        {
            Type = type;
            Key = key;
            Name = name;
            Description = description;
            Items = coll;
        }

        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public ConditionElementType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public string CustomControlPath
        {
            get { return _customControlPath; }
            set { _customControlPath = value; }
        }

        public string CustomControlType
        {
            get { return _customControlType; }
            set { _customControlType = value; }
        }

        public ConditionSelectItemCollection Items
        {
            get { return _items; }
            set { _items = value; }
        }
    }
}
