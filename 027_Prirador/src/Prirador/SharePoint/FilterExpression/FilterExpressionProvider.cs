/*
 * Declares an abstract provider, built on ProviderBase, that loads and saves filter expression
 * node collections by a place and a key. It also reports which new child elements, conditions and
 * methods a node can have in a given place.
 */
using System;
using System.Configuration.Provider;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.FilterExpression
{
    public abstract class FilterExpressionProvider : ProviderBase
    {
        //load filter Expression
        public abstract FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey);

        //save filter Expression
        public abstract void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters);

        //metadata methodsvalues
        [Obsolete]
        public FilterExpressionNodeCollection GetNewElements(string expressionPlace)
        {
            // The obsolete one-argument form requests elements with a null parent node.
            return GetNewElements(expressionPlace, null);
        }
        public abstract FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent);
        public abstract ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node);
        public abstract MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node);
    }
}
