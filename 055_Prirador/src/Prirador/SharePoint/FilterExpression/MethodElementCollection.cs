/*
 * Serializable descriptions of filter methods that a filter expression provider offers. Each
 * MethodElement carries a key, a display name, a description, an optional custom control path and
 * type, and a list of untyped parameters. MethodElementCollection adds lookup by key on top of the
 * ordinary indexed collection. MethodElementParams builds its parameter list from a params array.
 */
using System;

namespace Prirador.SharePoint.FilterExpression
{
    [Serializable()]
    public class MethodElement
    {
        string _key;
        string _name;
        string _description;
        string _customControlPath;
        string _customControlType;
        /// <summary>
        /// Starts as an empty list, so Params is never null unless a caller assigns null.
        /// </summary>
        MethodElementParams _params = new MethodElementParams();

        #region Constructors

        public MethodElement()
        { }
        public MethodElement(string key)
        {
            this.Key = key;
        }
        public MethodElement(string key, string name, string description)
        {
            this.Key = key;
            this.Name = name;
            this.Description = description;
        }
        public MethodElement(string key, string name, string description, MethodElementParams @params)
        {
            this.Key = key;
            this.Name = name;
            this.Description = description;
            this.Params = @params;
        }

        #endregion

        #region Properties

        public string Key { get { return _key; } set { _key = value; } }

        public string Name { get { return _name; } set { _name = value; } }

        public string Description { get { return _description; } set { _description = value; } }

        public string CustomControlPath { get { return _customControlPath; } set { _customControlPath = value; } }

        public string CustomControlType { get { return _customControlType; } set { _customControlType = value; } }

        public MethodElementParams Params { get { return _params; } set { _params = value; } }

        #endregion
    }

    [Serializable()]
    public class MethodElementCollection : System.Collections.ObjectModel.Collection<MethodElement>
    {
        public MethodElementCollection()
            : base()
        {
        }

        /// <summary>
        /// Scans the items in order with a case-sensitive string comparison. The first element with
        /// a matching key wins when keys repeat, and null is returned when there is no match.
        /// </summary>
        public MethodElement this[string key]
        {
            get
            {
                foreach (MethodElement el in this)
                {
                    if (el.Key == key)
                        return el;
                }
                return null;
            }
        }
    }

    [Serializable()]
    public class MethodElementParams : System.Collections.ObjectModel.Collection<object>
    {
        public MethodElementParams()
        { }

        /// <summary>
        /// Copies the arguments in order. Passing a null array explicitly makes the foreach throw.
        /// </summary>
        public MethodElementParams(params object[] p)
        {
            foreach (object o in p)
                this.Add(o);
        }
    }
}
