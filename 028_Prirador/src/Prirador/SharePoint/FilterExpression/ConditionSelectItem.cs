/*
 * Serializable holder for a key, name and description, with an empty constructor and one that sets
 * all three through the properties.
 */
using System;

namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// [Serializable] allows runtime binary serialization. Every field is a string, which can
    /// itself be serialized.
    /// </summary>
    [Serializable]
    public class ConditionSelectItem
    {
        private string _key;
        private string _name;
        private string _description;

        //Constructors
        public ConditionSelectItem()
        {
        }

        public ConditionSelectItem(string key, string name, string description)
        {
            this.Key = key;
            this.Name = name;
            this.Description = description;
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
    }
}
