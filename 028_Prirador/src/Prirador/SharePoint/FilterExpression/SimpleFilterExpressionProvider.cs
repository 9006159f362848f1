/*
 * Serves a fixed, in-memory set of filter elements, conditions and methods, ignoring the
 * expression place and key. LoadFilters and SaveFilters share one static collection, so every
 * instance and caller in the process sees the last saved filters. GetNewElements offers Title,
 * Description, Created, Person and an Items method block at the top level, and Id, Price and Count
 * inside a method block. GetElementConditions then picks the conditions by the node's key alone.
 */
using System;

namespace Prirador.SharePoint.FilterExpression
{
    public class SimpleFilterExpressionProvider : FilterExpressionProvider
    {
        public SimpleFilterExpressionProvider() : base()
        {

        }

        /// <summary>
        /// Static, so one collection serves every instance and request in the application domain.
        /// SaveFilters keeps the caller's collection object itself, so later changes to it show up
        /// in LoadFilters.
        /// </summary>
        private static FilterExpressionNodeCollection expressions = new FilterExpressionNodeCollection();

        /// <summary>
        /// Every caller gets the same collection object, which starts out empty.
        /// </summary>
        public override FilterExpressionNodeCollection LoadFilters(string expressionPlace, String expressionKey)
        {
            return expressions;
        }

        public override void SaveFilters(string expressionPlace, String expressionKey, FilterExpressionNodeCollection filters)
        {
            expressions = filters;
        }

        public override FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent)
        {
            FilterExpressionNodeCollection col = new FilterExpressionNodeCollection();
            // A null parent, or any parent other than a method block, gets the top-level list.
            if (parent == null || parent.NodeType != FilterExpressionNodeType.MethodBlock)
            {
                col.Add(new FilterExpressionNode("Key1", "Title"));
                col.Add(new FilterExpressionNode("Key2", "Description"));
                col.Add(new FilterExpressionNode("Key3", "Created"));
                col.Add(new FilterExpressionNode("Key4", "Person"));
                // Built as an Element and then switched to MethodBlock, so its ChildNodes stays
                // null; the constructor creates children only for non-Element nodes.
                FilterExpressionNode nodeItem = new FilterExpressionNode("Items", "Items");
                nodeItem.NodeType = FilterExpressionNodeType.MethodBlock;
                col.Add(nodeItem);
            }
            else
            {
                // These reuse keys Key1 to Key3, and GetElementConditions looks only at the key,
                // so Id, Price and Count get the same conditions as Title, Description and
                // Created.
                col.Add(new FilterExpressionNode("Key1", "Id"));
                col.Add(new FilterExpressionNode("Key2", "Price"));
                col.Add(new FilterExpressionNode("Key3", "Count"));
            }
            return col;
        }

        public override ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node)
        {
            ConditionElementCollection col = new ConditionElementCollection();
            // Unknown keys fall through and return an empty collection.
            switch (node.Key)
            {
                case "Key1":
                    col.Add(new ConditionElement(ConditionElementType.Text, "Key1_1", "Equals(Text)", String.Empty));
                    col.Add(new ConditionElement(ConditionElementType.Integer, "Key1_2", "Equals(Int)", String.Empty));
                    col.Add(new ConditionElement(ConditionElementType.Text, "Key1_3", "Start with(Text)", String.Empty));
                    col.Add(new ConditionElement(ConditionElementType.Text, "Key1_4", "End with(Text)", String.Empty));
                    break;
                case "Key2":
                    col.Add(new ConditionElement(ConditionElementType.Text, "Key2_1", "Equals(Text)", String.Empty));
                    col.Add(new ConditionElement(ConditionElementType.Integer, "Key2_2", "Equals(Int)", String.Empty));
                    col.Add(new ConditionElement(ConditionElementType.Text, "Key2_3", "Start with(Text)", String.Empty));
                    col.Add(new ConditionElement(ConditionElementType.Text, "Key2_4", "End with(Text)", String.Empty));
                    break;
                case "Key3":
                    col.Add(new ConditionElement(ConditionElementType.Text, "Key3_1", "Equals(Text)", String.Empty));
                    col.Add(new ConditionElement(ConditionElementType.Integer, "Key3_2", "Equals(Int)", String.Empty));
                    col.Add(new ConditionElement(ConditionElementType.Text, "Key3_3", "Start with(Text)", String.Empty));
                    col.Add(new ConditionElement(ConditionElementType.Text, "Key3_4", "End with(Text)", String.Empty));
                    break;
                case "Key4":
                    // Key4 (Person) gets select conditions whose Items hold the choices: two for
                    // the single-select and two for the multi-select.
                    ConditionElement singleSelect = new ConditionElement(ConditionElementType.SingleSelect, "Key4_1", "Contains 1 value(SingleSelect)",  String.Empty);

                    singleSelect.Items = new ConditionSelectItemCollection();
                    singleSelect.Items.Add(new ConditionSelectItem("1", "test for single", String.Empty));
                    singleSelect.Items.Add(new ConditionSelectItem("2", "test 2 for single", String.Empty));
                    col.Add(singleSelect);
                    ConditionElement multiSelect = new ConditionElement(ConditionElementType.MultiSelect, "Key4_2", "Is one of(MultiSelect)", String.Empty);
                    multiSelect.Items = new ConditionSelectItemCollection();
                    multiSelect.Items.Add(new ConditionSelectItem("Key4_2_1", "Date for key4", String.Empty));
                    multiSelect.Items.Add(new ConditionSelectItem("Key4_2_2", "Date for key4 2", String.Empty));
                    col.Add(multiSelect);
                    break;
                case "Items":
                    col.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_1", "Equals", String.Empty));
                    col.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_2", "Not Equals", String.Empty));
                    col.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_3", "Lesser then", String.Empty));
                    col.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_4", "Greater then", String.Empty));
                    break;
            }

            return col;
        }

        public override MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node)
        {
            // The same Sum and Count methods come back for every node, each with an
            // application-relative (~) custom control path.
            MethodElementCollection col = new MethodElementCollection();
            MethodElement sum = new MethodElement("Sum", "Sum", "Sum");
            sum.CustomControlPath = "~/Controls/Sum.ascx";
            col.Add(sum);
            MethodElement count = new MethodElement("Count", "Count", "Count");
            count.CustomControlPath = "~/Controls/Count.ascx";
            col.Add(count);
            return col;
        }
    }
}
