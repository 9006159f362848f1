/*
 * Supplies a fixed demonstration model for the filter-expression designer and keeps saved filters
 * in process memory. LoadFilters and SaveFilters share one static collection, so every provider
 * instance and every expression place and key see the same filters until the application restarts.
 * GetNewElements offers the fields a user can add, GetElementConditions the conditions for a
 * chosen field, and GetElementMethods the available methods. Each of these three builds a new
 * collection on every call from hard-coded data.
 */
using System;

namespace Prirador.SharePoint.FilterExpression
{
	/// <summary>
	/// Демонстрационный провайдер, хранит CAML в памяти на время работы приложения.
	/// </summary>
	public class SimpleFilterExpressionProvider : FilterExpressionProvider
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="SimpleFilterExpressionProvider"/> class.
		/// </summary>
		public SimpleFilterExpressionProvider()
		{
		}

		/// <summary>
		/// Static, so it is shared by all instances; it starts as an empty collection.
		/// </summary>
		private static FilterExpressionNodeCollection _filters = new FilterExpressionNodeCollection();

		/// <summary>
		/// Загружает коллекцию выражений.
		/// </summary>		
		public override FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey)
		{
			// Both arguments are ignored. The caller gets the stored collection itself, so edits
			// to it change what later loads return.
			return _filters;
		}

		/// <summary>
		/// Сохраняет коллекцию выражений.
		/// </summary>
		public override void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters)
		{
			// Keeps the caller's collection object, not a copy; after saving null, later loads
			// return null.
			_filters = filters;
		}

		/// <summary>
		/// Получаем новые или дочерние элементы в зависимости от переданного родителя.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="parent">Если NULL - новый элемент, иначе - дочерний.</param>
		public override FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent)
		{
			FilterExpressionNodeCollection news = new FilterExpressionNodeCollection();
			// A null parent, or any parent that is not a MethodBlock, yields the top-level field
			// list; only a MethodBlock parent, such as Items, yields the child fields.
			if (parent == null || parent.NodeType != FilterExpressionNodeType.MethodBlock)
			{
				news.Add(new FilterExpressionNode("Key1", "Title"));
				news.Add(new FilterExpressionNode("Key2", "Description"));
				news.Add(new FilterExpressionNode("Key3", "Created"));
				news.Add(new FilterExpressionNode("Key4", "Person"));

				FilterExpressionNode items = new FilterExpressionNode("Items", "Items");
				// Marking Items as a MethodBlock is what makes a later call with it as parent
				// return the child list.
				items.NodeType = FilterExpressionNodeType.MethodBlock;
				news.Add(items);
			}
			else
			{
				// Child keys reuse Key1 to Key3. GetElementConditions switches only on Key, so Id,
				// Price and Count get the same conditions as Title, Description and Created.
				news.Add(new FilterExpressionNode("Key1", "Id"));
				news.Add(new FilterExpressionNode("Key2", "Price"));
				news.Add(new FilterExpressionNode("Key3", "Count"));
			}
			return news;
		}

		/// <summary>
		/// Gets the element conditions.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="node">The node.</param>
		/// <returns></returns>
		public override ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node)
		{
			ConditionElementCollection ec = new ConditionElementCollection();
			// A key that matches no case adds nothing, and an empty collection is returned.
			switch (node.Key)
			{
				case "Key1":
					ec.Add(new ConditionElement(ConditionElementType.Text, "Key1_1", "Equals(Text)", String.Empty));
					ec.Add(new ConditionElement(ConditionElementType.Integer, "Key1_2", "Equals(Int)", String.Empty));
					ec.Add(new ConditionElement(ConditionElementType.Text, "Key1_3", "Start with(Text)", String.Empty));
					ec.Add(new ConditionElement(ConditionElementType.Text, "Key1_4", "End with(Text)", String.Empty));
					break;
				case "Key2":
					ec.Add(new ConditionElement(ConditionElementType.Text, "Key2_1", "Equals(Text)", String.Empty));
					ec.Add(new ConditionElement(ConditionElementType.Integer, "Key2_2", "Equals(Int)", String.Empty));
					ec.Add(new ConditionElement(ConditionElementType.Text, "Key2_3", "Start with(Text)", String.Empty));
					ec.Add(new ConditionElement(ConditionElementType.Text, "Key2_4", "End with(Text)", String.Empty));
					break;
				case "Key3":
					ec.Add(new ConditionElement(ConditionElementType.Text, "Key3_1", "Equals(Text)", String.Empty));
					ec.Add(new ConditionElement(ConditionElementType.Integer, "Key3_2", "Equals(Int)", String.Empty));
					ec.Add(new ConditionElement(ConditionElementType.Text, "Key3_3", "Start with(Text)", String.Empty));
					ec.Add(new ConditionElement(ConditionElementType.Text, "Key3_4", "End with(Text)", String.Empty));
					break;
				case "Key4":
					{
						// The select conditions carry their own option lists; the other conditions
						// here get no items.
						ConditionElement ce2 = new ConditionElement(ConditionElementType.SingleSelect, "Key4_1", "Contains 1 value(SingleSelect)", String.Empty);
						ce2.Items = new ConditionSelectItemCollection();
						ce2.Items.Add(new ConditionSelectItem("1", "test for single", String.Empty));
						ce2.Items.Add(new ConditionSelectItem("2", "test 2 for single", String.Empty));
						ec.Add(ce2);
						ConditionElement ce = new ConditionElement(ConditionElementType.MultiSelect, "Key4_2", "Is one of(MultiSelect)", String.Empty);
						ce.Items = new ConditionSelectItemCollection();
						ce.Items.Add(new ConditionSelectItem("Key4_2_1", "Date for key4", String.Empty));
						ce.Items.Add(new ConditionSelectItem("Key4_2_2", "Date for key4 2", String.Empty));
						ec.Add(ce);
						break;
					}
				case "Items":
					ec.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_1", "Equals", String.Empty));
					ec.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_2", "Not Equals", String.Empty));
					ec.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_3", "Lesser then", String.Empty));
					ec.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_4", "Greater then", String.Empty));
					break;
			}
			return ec;
		}

		/// <summary>
		/// Gets the element methods.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="node">The node.</param>
		/// <returns></returns>
		public override MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node)
		{
			// The node is ignored: every field gets the same Sum and Count methods, each pointing
			// at an application-relative user control path.
			MethodElementCollection me = new MethodElementCollection();
			MethodElement item = new MethodElement("Sum", "Sum", "Sum");
			item.CustomControlPath = "~/Controls/Sum.ascx";
			me.Add(item);
			item = new MethodElement("Count", "Count", "Count");
			item.CustomControlPath = "~/Controls/Count.ascx";
			me.Add(item);
			return me;
		}
	}
}
