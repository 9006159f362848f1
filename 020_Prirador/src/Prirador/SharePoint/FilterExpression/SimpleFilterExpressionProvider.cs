/*
 * Supplies a fixed in-memory set of filter nodes, conditions and methods to the filter-expression
 * framework. Saved filters live in one static collection shared by every instance and every place
 * and key, so the last SaveFilters call is what every later LoadFilters returns. At the top level
 * GetNewElements offers four plain fields and an "Items" method block. With a method block as
 * parent it offers three other fields instead. GetElementConditions maps a node's key to its
 * condition list, and GetElementMethods always returns Sum and Count.
 */
using System;
using System.Web.Caching;

namespace Prirador.SharePoint.FilterExpression
{
	public class SimpleFilterExpressionProvider : FilterExpressionProvider
	{
		private static FilterExpressionNodeCollection _savedFilters = new FilterExpressionNodeCollection();

		public SimpleFilterExpressionProvider()
		{
		}

		public override FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey)
		{
			// Both arguments are ignored, and the stored collection itself is returned, so changes
			// made by a caller show up in later loads.
			return _savedFilters;
		}

		public override void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters)
		{
			// Keeps the caller's collection reference and replaces whatever was saved before.
			_savedFilters = filters;
		}

		public override FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent)
		{
			FilterExpressionNodeCollection coll = new FilterExpressionNodeCollection();

			// The loop runs at most once because of the return and the break, so it acts as an if.
			// A null parent, or one that is not a method block, falls through to the top-level
			// list.
			while (parent != null)
			{
				if (parent.NodeType == FilterExpressionNodeType.MethodBlock)
				{
					coll.Add(new FilterExpressionNode("Key1", "Id"));
					coll.Add(new FilterExpressionNode("Key2", "Price"));
					coll.Add(new FilterExpressionNode("Key3", "Count"));
					return coll;
				}
				break;
			}

			coll.Add(new FilterExpressionNode("Key1", "Title"));
			coll.Add(new FilterExpressionNode("Key2", "Description"));
			coll.Add(new FilterExpressionNode("Key3", "Created"));
			coll.Add(new FilterExpressionNode("Key4", "Person"));
			FilterExpressionNode n = new FilterExpressionNode("Items", "Items");
			// Marking this node as a method block means that passing it back as the parent yields
			// Id, Price and Count.
			n.NodeType = FilterExpressionNodeType.MethodBlock;
			coll.Add(n);

			return coll;
		}

		public override ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node)
		{
			ConditionElementCollection coll = new ConditionElementCollection();
			// Only the key is compared, so "Key1" gets the same conditions whether it stands for
			// Title at the top level or Id inside a method block. An unknown key yields an empty
			// collection.
			string key = node.Key;

			if (key == "Key1")
			{
				coll.Add(new ConditionElement(ConditionElementType.Text, "Key1_1", "Equals(Text)", String.Empty));
				coll.Add(new ConditionElement(ConditionElementType.Integer, "Key1_2", "Equals(Int)", String.Empty));
				coll.Add(new ConditionElement(ConditionElementType.Text, "Key1_3", "Start with(Text)", String.Empty));
				coll.Add(new ConditionElement(ConditionElementType.Text, "Key1_4", "End with(Text)", String.Empty));
			}
			else if (key == "Key2")
			{
				coll.Add(new ConditionElement(ConditionElementType.Text, "Key2_1", "Equals(Text)", String.Empty));
				coll.Add(new ConditionElement(ConditionElementType.Integer, "Key2_2", "Equals(Int)", String.Empty));
				coll.Add(new ConditionElement(ConditionElementType.Text, "Key2_3", "Start with(Text)", String.Empty));
				coll.Add(new ConditionElement(ConditionElementType.Text, "Key2_4", "End with(Text)", String.Empty));
			}
			else if (key == "Key3")
			{
				coll.Add(new ConditionElement(ConditionElementType.Text, "Key3_1", "Equals(Text)", String.Empty));
				coll.Add(new ConditionElement(ConditionElementType.Integer, "Key3_2", "Equals(Int)", String.Empty));
				coll.Add(new ConditionElement(ConditionElementType.Text, "Key3_3", "Start with(Text)", String.Empty));
				coll.Add(new ConditionElement(ConditionElementType.Text, "Key3_4", "End with(Text)", String.Empty));
			}
			else if (key == "Key4")
			{
				ConditionElement el_1, el_2;

				// Key4 is the only key given select-type conditions, each with a fixed list of
				// items.
				el_1 = new ConditionElement(ConditionElementType.SingleSelect, "Key4_1", "Contains 1 value(SingleSelect)", String.Empty);
				el_1.Items = new ConditionSelectItemCollection();
				el_1.Items.Add(new ConditionSelectItem("1", "test for single", String.Empty));
				el_1.Items.Add(new ConditionSelectItem("2", "test 2 for single", String.Empty));
				coll.Add(el_1);

				el_2 = new ConditionElement(ConditionElementType.MultiSelect, "Key4_2", "Is one of(MultiSelect)", String.Empty);
				el_2.Items = new ConditionSelectItemCollection();
				el_2.Items.Add(new ConditionSelectItem("Key4_2_1", "Date for key4", String.Empty));
				el_2.Items.Add(new ConditionSelectItem("Key4_2_2", "Date for key4 2", String.Empty));
				coll.Add(el_2);
			}
			else if (key == "Items")
			{
				coll.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_1", "Equals", String.Empty));
				coll.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_2", "Not Equals", String.Empty));
				coll.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_3", "Lesser then", String.Empty));
				coll.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_4", "Greater then", String.Empty));
			}

			return coll;
		}

		public override MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node)
		{
			// Neither the place nor the node is used; each call builds new Sum and Count elements
			// with their control paths.
			MethodElementCollection coll = new MethodElementCollection();
			MethodElement el;

			el = new MethodElement("Sum", "Sum", "Sum");
			el.CustomControlPath = "~/Controls/Sum.ascx";
			coll.Add(el);

			el = new MethodElement("Count", "Count", "Count");
			el.CustomControlPath = "~/Controls/Count.ascx";
			coll.Add(el);

			return coll;
		}
	}
}
