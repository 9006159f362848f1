/*
 * Defines the abstract contract for a configuration provider that stores and supplies filter
 * expressions, each addressed by a place and a key. Subclasses load and save node collections and
 * list the elements, conditions and methods that a node can use.
 */
using System;
using System.Configuration.Provider;

namespace Prirador.SharePoint.FilterExpression
{
    public abstract class FilterExpressionProvider: ProviderBase
    {        
        public abstract FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey);

        public abstract void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters);

        /// <summary>
        /// Kept for callers that have no parent node; it forwards to the two-argument overload with
        /// a null parent.
        /// </summary>
        [Obsolete]
        public FilterExpressionNodeCollection GetNewElements(string expressionPlace)
        {
            return GetNewElements(expressionPlace, null);
        }

        public abstract FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent);

        public abstract ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node);

        public abstract MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node);
    }
}
