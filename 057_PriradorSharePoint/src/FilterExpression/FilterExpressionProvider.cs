/*
 * Defines the abstract provider contract for filter expressions. Node collections are loaded and
 * saved by place and key, new elements are offered under a parent node, and the conditions and
 * methods for a node are listed.
 */
using System;
using System.Configuration.Provider;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.FilterExpression
{
    public abstract class FilterExpressionProvider : ProviderBase
    {
        /// <summary>
        /// Forwards to the two-argument overload with a null parent.
        /// </summary>
        [Obsolete]
        public FilterExpressionNodeCollection GetNewElements(string expressionPlace)
        {
            return GetNewElements(expressionPlace, null);
        }
        public abstract FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey);
        public abstract void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters);
        public abstract FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent);
        public abstract ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node);
        public abstract MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node);
        
    }
}
