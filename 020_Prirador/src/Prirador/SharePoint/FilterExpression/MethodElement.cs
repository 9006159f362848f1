/*
 * Describes a method that a filter node can use: a lookup Key, a display Name and Description, an
 * optional custom control given by path or type name, and an ordered list of parameters.
 * MethodElementCollection finds methods by key, and a FilterExpressionNode refers to one through
 * its Method property.
 */
using System;
using System.Collections.ObjectModel;

namespace Prirador.SharePoint.FilterExpression
{
    [Serializable]
    public class MethodElement
    {
        private string _key;

        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }

        private string _name;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private string _description;

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        private string _customControlPath;

        public string CustomControlPath
        {
            get { return _customControlPath; }
            set { _customControlPath = value; }
        }


        private string _customControlType;

        public string CustomControlType
        {
          get { return _customControlType; }
          set { _customControlType = value; }
        }


        /// <summary>
        /// Starts as an empty list, so Params is non-null unless null is assigned.
        /// </summary>
        private MethodElementParams _params = new MethodElementParams();

        public MethodElementParams Params
        {
            get { return _params; }
            set { _params = value; }
        }
        public MethodElement() { }
        public MethodElement(string key)
        {
            Key = key;
        }
        public MethodElement(string key,string name,string description)
        {
            Key = key;
            Name = name;
            Description = description;
        }
        public MethodElement(string key, string name, string description, MethodElementParams items)
        {
            Key = key;
            Name = name;
            Description = description;
            Params = items;
        }
    }
    [Serializable]
    public class MethodElementCollection : Collection<MethodElement>
    {
        /// <summary>
        /// Linear search returning the first item with an equal Key, or null when none matches;
        /// unlike the inherited integer indexer, a miss does not throw.
        /// </summary>
        public MethodElement this[string key]
        {
            get
            {
                foreach (MethodElement condition in this)
                    if (condition.Key == key)
                        return condition;
                return null;
            }
        }
    }

    [Serializable]
    public class MethodElementParams : Collection<object>
    {

        public MethodElementParams()
        {}
        /// <summary>
        /// items must not be null, since a null array makes the foreach throw.
        /// </summary>
        public MethodElementParams(params object[] items)
        {
            foreach (object item in items)
                base.Add(item);
        }
    }
}
