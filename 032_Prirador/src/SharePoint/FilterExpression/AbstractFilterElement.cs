/*
 * A filter element that holds only a list of child filters. It passes an empty source and a null
 * value to its base and keeps the children in its own collection, which ChildElements exposes for
 * callers to read and change in place.
 */
namespace Prirador.SharePoint.FilterExpression
{
	public class AbstractFilterElement : FilterElement
	{
		private FilterElementCollection _childElements = new FilterElementCollection();

		/// <summary>
		/// Initializes a new instance of the <see cref="AbstractFilterElement"/> class.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="filters">The filters.</param>
		public AbstractFilterElement(FilterElementType type, params FilterElement[] filters)
			: base(string.Empty, type, null)
		{
			// Calling without arguments for the params array gives an empty array rather than
			// null, so this check fires only when null is passed explicitly.
			if (filters == null)
			{
				throw new System.ArgumentNullException("filters");
			}
			foreach (FilterElement element in filters)
			{
				_childElements.Add(element);
			}
		}

		/// <summary>
		/// Gets the child elements.
		/// </summary>
		/// <value></value>
		public override FilterElementCollection ChildElements
		{
			get
			{
				return _childElements;
			}
		}
	}
}
