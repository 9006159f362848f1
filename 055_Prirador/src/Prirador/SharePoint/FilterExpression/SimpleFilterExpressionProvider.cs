/*
 * A fixed, in-memory filter expression provider. Saved filters live in a single static collection.
 * Offered elements and conditions come from hard-coded tables chosen by the parent node type and
 * the node key. Apart from the parent and node arguments, every override ignores its place, key
 * and parent parameters, so all callers in the process share and overwrite the same data.
 * LoadFilters returns whatever SaveFilters last stored. The GetNewElements, GetElementConditions
 * and GetElementMethods overrides describe which fields, conditions and methods a filter editor
 * can offer.
 */
namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// Simple FilterExpressionProvider. Components for test purpose
    /// </summary>
    public class SimpleFilterExpressionProvider : FilterExpressionProvider
    {
        /// <summary>
        /// Static, so one collection is shared by every instance, request and expression place or
        /// key until the process restarts.
        /// </summary>
        static FilterExpressionNodeCollection _Nodes = new FilterExpressionNodeCollection();

        public SimpleFilterExpressionProvider() : base()
        { }

        /// <summary>
        /// Returns the shared instance itself, so a caller that changes the returned collection
        /// also changes what later calls see.
        /// </summary>
        public override FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey)
        {
            return _Nodes;
        }

        /// <summary>
        /// Keeps the caller's collection reference rather than copying it.
        /// </summary>
        public override void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters)
        {
            _Nodes = filters;
        }

        public override FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent)
        {
            FilterExpressionNodeCollection els = new FilterExpressionNodeCollection();

            // A null parent or any non-method parent gets the top-level set: four field nodes plus
            // one method-block node keyed "Items". Only children of a method block get the three
            // inner fields.
            if (parent == null || parent.NodeType != FilterExpressionNodeType.MethodBlock)
            {
                // add nodes
                els.Add(new FilterExpressionNode("Key1", "Title"));
                els.Add(new FilterExpressionNode("Key2", "Description"));
                els.Add(new FilterExpressionNode("Key3", "Created"));
                els.Add(new FilterExpressionNode("Key4", "Person"));
                
                // add method node
                FilterExpressionNode method = new FilterExpressionNode("Items","Items");
                // Marking the node as a method block means that asking for children of this node
                // takes the else branch below.
                method.NodeType = FilterExpressionNodeType.MethodBlock;
                els.Add(method);

            }
            else
            {
                // if method is added
                els.Add(new FilterExpressionNode("Key1", "Id"));
                // The inner fields reuse keys Key1 to Key3. Because GetElementConditions looks
                // only at the key, "Id", "Price" and "Count" get the same conditions as "Title",
                // "Description" and "Created".
                els.Add(new FilterExpressionNode("Key2", "Price"));
                els.Add(new FilterExpressionNode("Key3", "Count"));
            }
            return els;
        }

        public override ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node)
        {
            // add sample conditions for each key
            ConditionElementCollection cels = new ConditionElementCollection();
            // Keys with no case, such as an unknown key, yield an empty collection. A null node
            // throws here when its Key is read.
            switch (node.Key)
            {
                case "Key1":
                    {
                        cels.Add(new ConditionElement(ConditionElementType.Text,"Key1_1","Equals(Text)",string.Empty));
                        cels.Add(new ConditionElement(ConditionElementType.Integer, "Key1_2", "Equals(Int)", string.Empty));
                        cels.Add(new ConditionElement(ConditionElementType.Text, "Key1_3", "Start with(Text)", string.Empty));
                        cels.Add(new ConditionElement(ConditionElementType.Text, "Key1_4", "End with(Text)", string.Empty));
                    }
                    break;
                case "Key2":
                    {
                        cels.Add(new ConditionElement(ConditionElementType.Text, "Key2_1", "Equals(Text)", string.Empty));
                        cels.Add(new ConditionElement(ConditionElementType.Integer, "Key2_2", "Equals(Int)", string.Empty));
                        cels.Add(new ConditionElement(ConditionElementType.Text, "Key2_3", "Start with(Text)", string.Empty));
                        cels.Add(new ConditionElement(ConditionElementType.Text, "Key2_4", "End with(Text)", string.Empty));
                    }
                    break;
                case "Key3":
                    {
                        cels.Add(new ConditionElement(ConditionElementType.Text, "Key3_1", "Equals(Text)", string.Empty));
                        cels.Add(new ConditionElement(ConditionElementType.Integer, "Key3_2", "Equals(Int)", string.Empty));
                        cels.Add(new ConditionElement(ConditionElementType.Text, "Key3_3", "Start with(Text)", string.Empty));
                        cels.Add(new ConditionElement(ConditionElementType.Text, "Key3_4", "End with(Text)", string.Empty));
                    }
                    break;
                case "Key4":
                    {
                        // add single items
                        ConditionElement cel = new ConditionElement(ConditionElementType.SingleSelect, "Key4_1", "Contains 1 value(SingleSelect)", string.Empty);
                        // Select-type conditions get their choices from Items. Each item is built
                        // from a value, a display text and an empty third argument.
                        cel.Items = new ConditionSelectItemCollection();
                        cel.Items.Add(new ConditionSelectItem("1", "test for single", string.Empty));
                        cel.Items.Add(new ConditionSelectItem("2", "test 2 for single", string.Empty));
                        cels.Add(cel);

                        // add multiple items
                        ConditionElement cel2 = new ConditionElement(ConditionElementType.MultiSelect, "Key4_2", "Is one of(MultiSelect)", string.Empty);
                        // Gives the multi-select condition its own choice list, separate from the
                        // single-select one above.
                        cel2.Items = new ConditionSelectItemCollection();
                        cel2.Items.Add(new ConditionSelectItem("Key4_2_1", "Date for key4", string.Empty));
                        cel2.Items.Add(new ConditionSelectItem("Key4_2_2", "Date for key4 2", string.Empty));
                        cels.Add(cel2);

                    }
                    break;
                case "Items":
                    {
                        // This case applies to the method-block node itself. Its four conditions
                        // are all integer comparisons.
                        cels.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_1", "Equals", string.Empty));
                        cels.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_2", "Not Equals", string.Empty));
                        cels.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_3", "Lesser then", string.Empty));
                        cels.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_4", "Greater then", string.Empty));
                    }

                    break;
            }
            return cels;
        }

        /// <summary>
        /// Ignores both arguments and always returns the same two methods, Sum and Count, in that
        /// order.
        /// </summary>
        public override MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node)
        {
            MethodElementCollection methods = new MethodElementCollection();
            // Key, name and description are all the same string. The custom control path is
            // app-relative, using the "~/" prefix.
            MethodElement met = new MethodElement("Sum", "Sum", "Sum");
            met.CustomControlPath = "~/Controls/Sum.ascx";
            methods.Add(met);

            met = new MethodElement("Count", "Count", "Count");
            met.CustomControlPath = "~/Controls/Count.ascx";
            methods.Add(met);

            return methods;
        }
    }
}
