/*
 * Defines the provider contract used by the filter builder, on top of the ASP.NET ProviderBase
 * model. A provider loads and saves a node collection for an expression place and key, lists the
 * elements that can be added under a parent, and lists the conditions and methods available for a
 * node. The obsolete GetNewElements overload forwards with a null parent.
 */
using System;
using System.Configuration.Provider;

namespace Prirador.SharePoint.FilterExpression
{
    public abstract class FilterExpressionProvider : ProviderBase
    {
        public FilterExpressionProvider() : base()
        {
            
        }

        public abstract FilterExpressionNodeCollection LoadFilters(string expressionPlace, String expressionKey);

        public abstract void SaveFilters(string expressionPlace, String expressionKey, FilterExpressionNodeCollection filters);

        public abstract FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent);

        [Obsolete]
        public FilterExpressionNodeCollection GetNewElements(string expressionPlace)
        {
            return GetNewElements(expressionPlace, null);
        }

        public abstract ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node);

        public abstract MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node);
    }
}
