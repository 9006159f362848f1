/*
 * Abstract base, in the ASP.NET provider model, for sources that store and supply filter trees.
 * Filters are loaded and saved by a place and a key, and for a given node a provider supplies the
 * new elements that may be added plus the conditions and methods open to it.
 */
using System;
using System.Configuration.Provider;

namespace Prirador.SharePoint.FilterExpression
{
    public abstract class FilterExpressionProvider : ProviderBase
    {
        public abstract FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey);
        public abstract void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters);
        public abstract FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent);
        public abstract ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node);
        public abstract MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node);

        [Obsolete]
        public FilterExpressionNodeCollection GetNewElements(string expressionPlace)
        {
            // Asks for top-level new elements by passing a null parent.
            return GetNewElements(expressionPlace, null);
        }
    }
}
