/*
 * A fixed, in-memory filter expression provider that offers a hard-coded set of fields, conditions
 * and methods and keeps saved filters in one static collection. GetNewElements lists the fields,
 * including an "Items" node marked as a method block whose children come from a second list.
 * GetElementConditions picks conditions by node key, and GetElementMethods offers Sum and Count
 * for any node. The expressionPlace and expressionKey arguments are ignored throughout.
 */
namespace Prirador.SharePoint.FilterExpression
{
	public class SimpleFilterExpressionProvider : FilterExpressionProvider
	{
		/// <summary>
		/// Static, so every instance and every caller in the application domain loads and saves the
		/// same collection, whatever the place or key.
		/// </summary>
		private static FilterExpressionNodeCollection _LoadFilters = new FilterExpressionNodeCollection();

		/// <summary>
		/// Initializes a new instance of the <see cref="SimpleFilterExpressionProvider"/> class.
		/// </summary>
		public SimpleFilterExpressionProvider()
		{
		}

		/// <summary>
		/// Loads the filters.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="expressionKey">The expression key.</param>
		/// <returns></returns>
		public override FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey)
		{
			// Returns the stored instance itself, so changes a caller makes to it are seen by
			// later loads even without a save.
			return _LoadFilters;
		}

		/// <summary>
		/// Saves the filters.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="expressionKey">The expression key.</param>
		/// <param name="filters">The filters.</param>
		public override void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters)
		{
			// Replaces the shared reference rather than copying it, so later changes to the passed
			// collection show up in loads. Passing null makes later loads return null.
			_LoadFilters = filters;
		}

		/// <summary>
		/// Gets the new elements.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="parent">The parent.</param>
		/// <returns></returns>
		public override FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent)
		{
			FilterExpressionNodeCollection ce = new FilterExpressionNodeCollection();

			// With no parent, or with a parent that is not a method block, the result is the field
			// list plus the Items method block. Children of a method block get Id, Price and Count
			// instead.
			if ((parent == null) || (parent.NodeType != FilterExpressionNodeType.MethodBlock))
			{
				ce.Add(new FilterExpressionNode("Key1", "Title"));
				ce.Add(new FilterExpressionNode("Key2", "Description"));
				ce.Add(new FilterExpressionNode("Key3", "Created"));
				ce.Add(new FilterExpressionNode("Key4", "Person"));

				FilterExpressionNode items = new FilterExpressionNode("Items", "Items");
				items.NodeType = FilterExpressionNodeType.MethodBlock;
				ce.Add(items);
			}
			else
			{
				// These reuse the keys Key1 to Key3, so GetElementConditions gives them the same
				// conditions as Title, Description and Created. For example, Price has key Key2
				// and so gets the four Key2_ conditions.
				ce.Add(new FilterExpressionNode("Key1", "Id"));
				ce.Add(new FilterExpressionNode("Key2", "Price"));
				ce.Add(new FilterExpressionNode("Key3", "Count"));
			}

			return ce;
		}

		/// <summary>
		/// Gets the element conditions.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="node">The node.</param>
		/// <returns></returns>
		public override ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node)
		{
			ConditionElementCollection ce = new ConditionElementCollection();

			// Conditions depend only on node.Key. A key not listed here, such as "Key5", yields an
			// empty collection, and so does a null key, because no case matches it.
			switch (node.Key)
			{
				case "Key1":
					ce.Add(new ConditionElement(ConditionElementType.Text, "Key1_1", "Equals(Text)", string.Empty));
					ce.Add(new ConditionElement(ConditionElementType.Integer, "Key1_2", "Equals(Int)", string.Empty));
					ce.Add(new ConditionElement(ConditionElementType.Text, "Key1_3", "Start with(Text)", string.Empty));
					ce.Add(new ConditionElement(ConditionElementType.Text, "Key1_4", "End with(Text)", string.Empty));
					break;
				case "Key2":
					ce.Add(new ConditionElement(ConditionElementType.Text, "Key2_1", "Equals(Text)", string.Empty));
					ce.Add(new ConditionElement(ConditionElementType.Integer, "Key2_2", "Equals(Int)", string.Empty));
					ce.Add(new ConditionElement(ConditionElementType.Text, "Key2_3", "Start with(Text)", string.Empty));
					ce.Add(new ConditionElement(ConditionElementType.Text, "Key2_4", "End with(Text)", string.Empty));
					break;
				case "Key3":
					ce.Add(new ConditionElement(ConditionElementType.Text, "Key3_1", "Equals(Text)", string.Empty));
					ce.Add(new ConditionElement(ConditionElementType.Integer, "Key3_2", "Equals(Int)", string.Empty));
					ce.Add(new ConditionElement(ConditionElementType.Text, "Key3_3", "Start with(Text)", string.Empty));
					ce.Add(new ConditionElement(ConditionElementType.Text, "Key3_4", "End with(Text)", string.Empty));
					break;
				case "Key4":
					// Select-type conditions carry their own choice items, each with a value and
					// display text.
					ConditionElement scd = new ConditionElement(ConditionElementType.SingleSelect, "Key4_1", "Contains 1 value(SingleSelect)", string.Empty);
					scd.Items = new ConditionSelectItemCollection();
					scd.Items.Add(new ConditionSelectItem("1", "test for single", string.Empty));
					scd.Items.Add(new ConditionSelectItem("2", "test 2 for single", string.Empty));
					ce.Add(scd);

					ConditionElement mcd = new ConditionElement(ConditionElementType.MultiSelect, "Key4_2", "Is one of(MultiSelect)", string.Empty);
					mcd.Items = new ConditionSelectItemCollection();
					mcd.Items.Add(new ConditionSelectItem("Key4_2_1", "Date for key4", string.Empty));
					mcd.Items.Add(new ConditionSelectItem("Key4_2_2", "Date for key4 2", string.Empty));
					ce.Add(mcd);
					break;
				case "Items":
					ce.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_1", "Equals", string.Empty));
					ce.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_2", "Not Equals", string.Empty));
					ce.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_3", "Lesser then", string.Empty));
					ce.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_4", "Greater then", string.Empty));
					break;
			}
			return ce;
		}

		/// <summary>
		/// Gets the element methods.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="node">The node.</param>
		/// <returns></returns>
		public override MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node)
		{
			// The node is not consulted, so every node gets the same two methods, each tied to a
			// user control path relative to the application root.
			MethodElementCollection ce = new MethodElementCollection();

			MethodElement met1 = new MethodElement("Sum", "Sum", "Sum");
			met1.CustomControlPath = "~/Controls/Sum.ascx";
			ce.Add(met1);

			MethodElement met2 = new MethodElement("Count", "Count", "Count");
			met2.CustomControlPath = "~/Controls/Count.ascx";
			ce.Add(met2);

			return ce;
		}
	}
}
