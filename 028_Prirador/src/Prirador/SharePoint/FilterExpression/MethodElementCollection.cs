/*
 * Serializable collection of MethodElement that adds a lookup by key.
 */
using System;
using System.Xml.XPath;
using System.Collections.ObjectModel;

namespace Prirador.SharePoint.FilterExpression
{
    [Serializable]
    public class MethodElementCollection : Collection<MethodElement>
    {
        public MethodElementCollection() : base()
        {
        }

        /// <summary>
        /// Linear scan that returns the first item whose Key equals key under ordinal,
        /// case-sensitive equality, or null if none matches. Later duplicates cannot be reached by
        /// key.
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
