/*
 * In-memory filter provider with fixed sample data. Saved filters live in one static field shared
 * by every instance and call, and are gone when the app domain restarts. GetNewElements returns
 * top-level fields plus an "Items" method block, or child fields when asked for that block's
 * children. GetElementConditions maps a node's key to its conditions, and GetElementMethods always
 * offers Sum and Count.
 */
using System;

namespace Prirador.SharePoint.FilterExpression
{
    public class SimpleFilterExpressionProvider : FilterExpressionProvider
    {
        /// <summary>
        /// One collection for the whole app domain: every load and save reads or writes it,
        /// whatever place or key is passed.
        /// </summary>
        static FilterExpressionNodeCollection _filters = new FilterExpressionNodeCollection();

        public SimpleFilterExpressionProvider()
            : base()
        {
        }

        public override FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey)
        {
            // Returns the shared instance itself, so a caller that edits it changes what later
            // loads see.
            return _filters;
        }

        public override void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters)
        {
            // Keeps the reference passed in; saving null makes later loads return null.
            _filters = filters;
        }

        public override FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent)
        {
            FilterExpressionNodeCollection newNodes = new FilterExpressionNodeCollection();
            // A null parent or any parent that isn't a method block gets the top-level set; a
            // parent such as the "Items" node gets Id, Price and Count.
            if (parent == null || parent.NodeType != FilterExpressionNodeType.MethodBlock)
            {
                newNodes.Add(new FilterExpressionNode("Key1", "Title"));
                newNodes.Add(new FilterExpressionNode("Key2", "Description"));
                newNodes.Add(new FilterExpressionNode("Key3", "Created"));
                newNodes.Add(new FilterExpressionNode("Key4", "Person"));
                FilterExpressionNode itemsNode = new FilterExpressionNode("Items", "Items");
                // Marking Items as a method block sends a request for its children to the else
                // branch.
                itemsNode.NodeType = FilterExpressionNodeType.MethodBlock;
                newNodes.Add(itemsNode);
            }
            else
            {
                // These keys repeat the top-level ones, and conditions are chosen by key alone:
                // the child "Id" (Key1) gets the same four conditions as "Title".
                newNodes.Add(new FilterExpressionNode("Key1", "Id"));
                newNodes.Add(new FilterExpressionNode("Key2", "Price"));
                newNodes.Add(new FilterExpressionNode("Key3", "Count"));
            }
            return newNodes;
        }

        public override ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node)
        {
            ConditionElementCollection newNodes = new ConditionElementCollection();
            // An unknown or null key matches no case and yields an empty collection.
            switch (node.Key)
            {
                case "Key1":
                    newNodes.Add(new ConditionElement(ConditionElementType.Text, "Key1_1", "Equals(Text)", String.Empty));
                    newNodes.Add(new ConditionElement(ConditionElementType.Integer, "Key1_2", "Equals(Int)", String.Empty));
                    newNodes.Add(new ConditionElement(ConditionElementType.Text, "Key1_3", "Start with(Text)", String.Empty));
                    newNodes.Add(new ConditionElement(ConditionElementType.Text, "Key1_4", "End with(Text)", String.Empty));
                    break;
                case "Key2":
                    newNodes.Add(new ConditionElement(ConditionElementType.Text, "Key2_1", "Equals(Text)", String.Empty));
                    newNodes.Add(new ConditionElement(ConditionElementType.Integer, "Key2_2", "Equals(Int)", String.Empty));
                    newNodes.Add(new ConditionElement(ConditionElementType.Text, "Key2_3", "Start with(Text)", String.Empty));
                    newNodes.Add(new ConditionElement(ConditionElementType.Text, "Key2_4", "End with(Text)", String.Empty));
                    break;
                case "Key3":
                    newNodes.Add(new ConditionElement(ConditionElementType.Text, "Key3_1", "Equals(Text)", String.Empty));
                    newNodes.Add(new ConditionElement(ConditionElementType.Integer, "Key3_2", "Equals(Int)", String.Empty));
                    newNodes.Add(new ConditionElement(ConditionElementType.Text, "Key3_3", "Start with(Text)", String.Empty));
                    newNodes.Add(new ConditionElement(ConditionElementType.Text, "Key3_4", "End with(Text)", String.Empty));
                    break;
                case "Key4":
                    // Select-type conditions carry their choices in Items; the single-select and
                    // multi-select conditions each get two.
                    ConditionElement singleConditionElement = new ConditionElement(ConditionElementType.SingleSelect, "Key4_1", "Contains 1 value(SingleSelect)", String.Empty);
                    singleConditionElement.Items = new ConditionSelectItemCollection();
                    singleConditionElement.Items.Add(new ConditionSelectItem("1", "test for single", String.Empty));
                    singleConditionElement.Items.Add(new ConditionSelectItem("2", "test 2 for single", String.Empty));
                    newNodes.Add(singleConditionElement);
                    ConditionElement multiConditionElement = new ConditionElement(ConditionElementType.MultiSelect, "Key4_2", "Is one of(MultiSelect)", String.Empty);
                    multiConditionElement.Items = new ConditionSelectItemCollection();
                    multiConditionElement.Items.Add(new ConditionSelectItem("Key4_2_1", "Date for key4", String.Empty));
                    multiConditionElement.Items.Add(new ConditionSelectItem("Key4_2_2", "Date for key4 2", String.Empty));
                    newNodes.Add(multiConditionElement);
                    break;
                case "Items":
                    // Integer comparisons offered for the "Items" method block.
                    newNodes.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_1", "Equals", String.Empty));
                    newNodes.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_2", "Not Equals", String.Empty));
                    newNodes.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_3", "Lesser then", String.Empty));
                    newNodes.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_4", "Greater then", String.Empty));
                    break;
            }
            return newNodes;
        }

        /// <summary>
        /// Ignores the node; each call builds new Sum and Count elements whose user controls load
        /// from the given paths.
        /// </summary>
        public override MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node)
        {
            MethodElementCollection newNodes = new MethodElementCollection();
            MethodElement newNode = new MethodElement("Sum", "Sum", "Sum");
            newNode.CustomControlPath = "~/Controls/Sum.ascx";
            newNodes.Add(newNode);
            newNode = new MethodElement("Count", "Count", "Count");
            newNode.CustomControlPath = "~/Controls/Count.ascx";
            newNodes.Add(newNode);
            return newNodes;
        }
    }
}
