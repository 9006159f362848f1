/*
 * Serializable description of a method a filter node can offer: a key for lookup, a display name
 * and description, an optional custom control path and type, and a parameter list.
 */
using System;

namespace Prirador.SharePoint.FilterExpression
{
    [Serializable]
    public class MethodElement
    {
        string _key;
        string _name;
        string _description;
        string _customControlPath;
        string _customControlType;
        /// <summary>
        /// Starts empty so Params is never null by default, though the four-argument constructor
        /// and the setter can replace it with null.
        /// </summary>
        MethodElementParams _params = new MethodElementParams();

        public MethodElement()
            : base()
        {
        }

        public MethodElement(string key)
            : base()
        {
            this.Key = key;
        }

        public MethodElement(string key, string name, string description)
            : base()
        {
            this.Key = key;
            this.Name = name;
            this.Description = description;
        }

        public MethodElement(string key, string name, string description, MethodElementParams parameters)
            : base()
        {
            this.Key = key;
            this.Name = name;
            this.Description = description;
            this.Params = parameters;
        }


        /// <summary>
        /// MethodElementCollection looks elements up by this value.
        /// </summary>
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

        /// <summary>
        /// An application-relative user control path such as "~/Controls/Sum.ascx".
        /// </summary>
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

        public MethodElementParams Params
        {
            get { return _params; }
            set { _params = value; }
        }
    }
}
