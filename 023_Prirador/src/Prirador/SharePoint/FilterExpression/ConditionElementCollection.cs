/*
 * Serializable list of ConditionElement objects; all its behavior comes from Collection<T>.
 */
using System;
using System.Collections.ObjectModel;

namespace Prirador.SharePoint.FilterExpression
{
    [Serializable]
    public class ConditionElementCollection : Collection<ConditionElement>
    {
        public ConditionElementCollection()
        {
            
        }
    }
}
