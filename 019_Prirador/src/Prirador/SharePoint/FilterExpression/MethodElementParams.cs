/*
 * An ordered, serializable list of untyped parameter values for a method element.
 */
using System;
using System.Collections.ObjectModel;

namespace Prirador.SharePoint.FilterExpression
{
    [Serializable]
    public class MethodElementParams : Collection<object>
    {
        public MethodElementParams()
            : base()
        {
        }

        /// <summary>
        /// An explicit null array makes the foreach throw NullReferenceException.
        /// </summary>
        public MethodElementParams(params object[] parameters)
            : base()
        {
            foreach (object p in parameters)
            {
                this.Add(p);
            }
        }
    }
}
