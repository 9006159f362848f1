using System;
using System.Configuration.Provider;

namespace Prirador.SharePoint.FilterExpression
{
	/// <summary>
	/// Сохраняет и загружает CAML выражения.
	/// </summary>
	public abstract class FilterExpressionProvider : ProviderBase
	{
		/// <summary>
		/// Загружает коллекцию выражений.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="expressionKey">The expression key.</param>
		public abstract FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey);

		/// <summary>
		/// Сохраняет коллекцию выражений.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="expressionKey">The expression key.</param>
		/// <param name="filters">The filters.</param>
		public abstract void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters);

		/// <summary>
		/// Получаем новые или дочерние элементы в зависимости от переданного родителя.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="parent">Если NULL - новый элемент, иначе - дочерний.</param>
		/// <returns></returns>
		public abstract FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent);
		
		/// <summary>
		/// Same as passing a null parent, which asks for top-level elements rather than children.
		/// </summary>
		[Obsolete]
		public FilterExpressionNodeCollection GetNewElements(string expressionPlace)
		{
			return GetNewElements(expressionPlace, null);
		}

		/// <summary>
		/// Gets the element conditions.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="node">The node.</param>
		/// <returns></returns>
		public abstract ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node);

		/// <summary>
		/// Gets the element methods.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="node">The node.</param>
		/// <returns></returns>
		public abstract MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node);
	}
}
