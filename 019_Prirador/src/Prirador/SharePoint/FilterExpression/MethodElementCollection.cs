/*
 * A list of method elements that can also be read by key.
 */
using System;
using System.Collections.ObjectModel;

namespace Prirador.SharePoint.FilterExpression
{
    [Serializable]
    public class MethodElementCollection : Collection<MethodElement>
    {
        public MethodElementCollection()
            : base()
        {
        }

        /// <summary>
        /// Linear search by ordinal key equality; returns the first match when keys repeat and null
        /// when none matches.
        /// </summary>
        public MethodElement this[string key]
        {
            get
            {
                foreach (MethodElement item in this)
                {
                    if (item.Key == key)
                    {
                        return item;
                    }
                }
                return null;
            }
        }
    }
}
