using System;
using System.Configuration.Provider;

namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// Performs basic operations with filters: retrieves, saves, etc.
    /// </summary>
    public abstract class FilterExpressionProvider : ProviderBase
    {
        /// <summary>
        /// Loads the selected FilterExpression.
        /// </summary>
        /// <param name="expressionPlace">Configuration file name.</param>
        /// <param name="expressionKey">Key in the configuration file specifying the Filter Expression.</param>
        /// <returns>FilterExpressionNodeCollection object containing all the filter elements.</returns>
        public abstract FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey);
        /// <summary>
        /// Saves comples expressions.
        /// </summary>
        /// <param name="expressionPlace">Configuration file name.</param>
        /// <param name="expressionKey">Key in the configuration file specifying the Filter Expression.</param>
        /// <param name="filters">Node collection.</param>
        public abstract void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters);

        /// <summary>
        /// Returns the list of available nodes that the specified node could be extended with.
        /// </summary>
        /// <param name="expressionPlace">Configuration file name.</param>
        /// <param name="parent">Specified node.</param>
        /// <returns>FilterElementCollaction object containing all the extending filter elements.</returns>
        public abstract FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent);
        /// <summary>
        /// Returns the list of available conditions for the specified element.
        /// </summary>
        /// <param name="expressionPlace">Configuration file name.</param>
        /// <param name="node">Specified node.</param>
        /// <returns>ConditionElementCollection object containing all the appropriate conditions.</returns>
        public abstract ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node);
        /// <summary>
        /// Returns the list of available methods for the specified element.
        /// </summary>
        /// <param name="expressionPlace">Configuration file name.</param>
        /// <param name="node">Specified node.</param>
        /// <returns>MethodElementCollection object containing all the appropriate methods.</returns>
        public abstract MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node);

        /// <summary>
        /// Returns the list of available elements that could be added to the specified expression (on the root level).
        /// </summary>
        /// <param name="expressionPlace">Configuration file name.</param>
        /// <returns>FilterExpressionNodeCollection object containing all elements appropriate for the specified expression (on the root level).</returns>
        [Obsolete]
        public FilterExpressionNodeCollection GetNewElements(string expressionPlace)
        {
            // A null parent asks the derived provider for root-level elements, so every override
            // of GetNewElements must accept a null parent.
            return GetNewElements(expressionPlace, null);
        }
    }
}
