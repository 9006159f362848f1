/*
 * Serves a fixed, hard-coded filter vocabulary to the filter expression editor and keeps saved
 * filters only in memory. Top-level requests get four fields plus an "Items" method block, and
 * requests under a method block get three item fields. Conditions are chosen by node key alone,
 * and every node is offered the same Sum and Count methods.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Prirador.SharePoint.FilterExpression;

namespace Prirador.SharePoint.FilterExpression
{
	public class SimpleFilterExpressionProvider : FilterExpressionProvider
	{
		/// <summary>
		/// Static, so one collection is shared by every instance, request, expressionPlace and
		/// expressionKey, and it is lost when the application restarts.
		/// </summary>
		private static FilterExpressionNodeCollection _tempStorage = new FilterExpressionNodeCollection();

		public SimpleFilterExpressionProvider()
		{
		}

		/// <summary>
		/// Ignores both arguments and returns the shared collection itself, so callers that change
		/// it change the stored filters.
		/// </summary>
		public override FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey)
		{
			// using temp storage. Just for example
			return _tempStorage;
		}

		/// <summary>
		/// Replaces the stored reference with the caller's collection; a later LoadFilters returns
		/// that same object.
		/// </summary>
		public override void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters)
		{
			// using temp storage. Just for example
			_tempStorage = filters;
		}

		public override FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent)
		{
			FilterExpressionNodeCollection elementList = new FilterExpressionNodeCollection();

			// return first elements
			if (parent == null || parent.NodeType != FilterExpressionNodeType.MethodBlock)
			{
				// A null parent or any parent that is not a method block gets the top-level list.
				elementList.Add(new FilterExpressionNode("Key1", "Title"));
				elementList.Add(new FilterExpressionNode("Key2", "Description"));
				elementList.Add(new FilterExpressionNode("Key3", "Created"));
				elementList.Add(new FilterExpressionNode("Key4", "Person"));

				// MethodBlock sample
				FilterExpressionNode methodBlock = new FilterExpressionNode("Items", "Items");
				// Marking the node as a method block is what makes a later call with it as parent
				// return the item fields instead.
				methodBlock.NodeType = FilterExpressionNodeType.MethodBlock;
				elementList.Add(methodBlock);
			}
			else
			{
				// method elements 
				elementList.Add(new FilterExpressionNode("Key1", "Id"));
				// Item keys reuse Key1 to Key3, so GetElementConditions gives "Id" the same
				// conditions as top-level "Title", and likewise for Price and Count.
				elementList.Add(new FilterExpressionNode("Key2", "Price"));
				elementList.Add(new FilterExpressionNode("Key3", "Count"));
			}

			return elementList;
		}

		public override ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node)
		{
			ConditionElementCollection elementConditions = new ConditionElementCollection();

			// Matches on key only; a key with no case, including any unknown one, yields an empty
			// collection.
			switch (node.Key)
			{
				case "Key1":
					elementConditions.Add(new ConditionElement(ConditionElementType.Text, "Key1_1", "Equals(Text)", string.Empty));
					elementConditions.Add(new ConditionElement(ConditionElementType.Integer, "Key1_2", "Equals(Int)", string.Empty));
					elementConditions.Add(new ConditionElement(ConditionElementType.Text, "Key1_3", "Start with(Text)", string.Empty));
					elementConditions.Add(new ConditionElement(ConditionElementType.Text, "Key1_4", "End with(Text)", string.Empty));
					break;
				case "Key2":
					elementConditions.Add(new ConditionElement(ConditionElementType.Text, "Key2_1", "Equals(Text)", string.Empty));
					elementConditions.Add(new ConditionElement(ConditionElementType.Integer, "Key2_2", "Equals(Int)", string.Empty));
					elementConditions.Add(new ConditionElement(ConditionElementType.Text, "Key2_3", "Start with(Text)", string.Empty));
					elementConditions.Add(new ConditionElement(ConditionElementType.Text, "Key2_4", "End with(Text)", string.Empty));
					break;
				case "Key3":
					elementConditions.Add(new ConditionElement(ConditionElementType.Text, "Key3_1", "Equals(Text)", string.Empty));
					elementConditions.Add(new ConditionElement(ConditionElementType.Integer, "Key3_2", "Equals(Int)", string.Empty));
					elementConditions.Add(new ConditionElement(ConditionElementType.Text, "Key3_3", "Start with(Text)", string.Empty));
					elementConditions.Add(new ConditionElement(ConditionElementType.Text, "Key3_4", "End with(Text)", string.Empty));
					break;
				case "Key4":
					// Select-type conditions get their choices through a new Items collection
					// assigned here.
					ConditionElement singleSelectElement = new ConditionElement(ConditionElementType.SingleSelect, "Key4_1", "Contains 1 value(SingleSelect)", string.Empty);
					singleSelectElement.Items = new ConditionSelectItemCollection();
					singleSelectElement.Items.Add(new ConditionSelectItem("1", "test for single", string.Empty));
					singleSelectElement.Items.Add(new ConditionSelectItem("2", "test 2 for single", string.Empty));
					elementConditions.Add(singleSelectElement);
					ConditionElement multiSelectElement = new ConditionElement(ConditionElementType.MultiSelect, "Key4_2", "Is one of(MultiSelect)", string.Empty);
					multiSelectElement.Items = new ConditionSelectItemCollection();
					multiSelectElement.Items.Add(new ConditionSelectItem("Key4_2_1", "Date for key4", string.Empty));
					multiSelectElement.Items.Add(new ConditionSelectItem("Key4_2_2", "Date for key4 2", string.Empty));
					elementConditions.Add(multiSelectElement);
					break;
				// The "Items" method block itself is filtered with integer comparisons.
				case "Items":
					elementConditions.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_1", "Equals", string.Empty));
					elementConditions.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_2", "Not Equals", string.Empty));
					elementConditions.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_3", "Lesser then", string.Empty));
					elementConditions.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_4", "Greater then", string.Empty));
					break;
			}
			return elementConditions;
		}

		/// <summary>
		/// Ignores the node, so every node, whether field or method block, is offered Sum and
		/// Count.
		/// </summary>
		public override MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node)
		{
			MethodElementCollection elementMethods = new MethodElementCollection();

			MethodElement sumElement = new MethodElement("Sum", "Sum", "Sum");
			// The "~/" control paths are application-relative.
			sumElement.CustomControlPath = "~/Controls/Sum.ascx";
			elementMethods.Add(sumElement);

			MethodElement countElement = new MethodElement("Count", "Count", "Count");
			countElement.CustomControlPath = "~/Controls/Count.ascx";
			elementMethods.Add(countElement);

			return elementMethods;
		}
	}
}
