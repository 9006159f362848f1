using System;
using System.Configuration.Provider;

namespace Prirador.SharePoint.FilterExpression
{
	/// <summary>
	/// Represents base provider for working with filter expressions
	/// </summary>
	public abstract class FilterExpressionProvider : ProviderBase
	{
		/// <summary>
		/// Derived providers supply the data store; the base keeps no state of its own beyond
		/// ProviderBase.
		/// </summary>
		public FilterExpressionProvider()
		{
		}

		/// <summary>
		/// Loads the filter expression from some data store
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="expressionKey">The expression key.</param>
		/// <returns>Filter expression element from data store</returns>
		public abstract FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey);

		/// <summary>
		/// Saves the filter expression elements to data store.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="expressionKey">The expression key.</param>
		/// <param name="filters">A collection of filter expression elements.</param>
		public abstract void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters);

		/// <summary>
		/// Gets filter element from data store.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="parent">The filter expression element wich is for getting child nodes.</param>
		/// <returns>New <see cref="FilterExpressionNodeCollection"/> containing all new child filter elements.</returns>
		public abstract FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent);
		
		/// <summary>
		/// Gets the collection of filter conditions for current element.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="node">The node which is for getting conditions.</param>
		/// <returns>The collection of filter conditions for current element.</returns>
		public abstract ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node);

		/// <summary>
		/// Gets the collection of filter methods for current element.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="node">The node which is for getting methods.</param>
		/// <returns>The collection of filter methods for current element.</returns>
		public abstract MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node);

		/// <summary>
		/// Gets filter element from data store.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <returns>New <see cref="FilterExpressionNodeCollection"/> containing all new child filter elements.</returns>
		[Obsolete()]
		public FilterExpressionNodeCollection GetNewElements(string expressionPlace)
		{
			// Passes a null parent, so overrides of the two-argument GetNewElements must accept
			// null and treat it as a request for top-level elements.
			return this.GetNewElements(expressionPlace, null);
		}
	}
}
