/*
 * Supplies a fixed sample schema for the filter editor and keeps saved filters in memory.
 * GetNewElements offers fields, switching to a different field set once the parent is a method
 * block. GetElementConditions maps each field key to its allowed conditions, and GetElementMethods
 * offers the same two methods for any node. LoadFilters and SaveFilters ignore place and key and
 * share one static collection.
 */
using System.Configuration.Provider;
using System.Web;

namespace Prirador.SharePoint.FilterExpression
{
    public class SimpleFilterExpressionProvider : FilterExpressionProvider {

        /// <summary>
        /// Static, so a single collection is shared by every instance and by every expression place
        /// and key in the application domain, and it is lost when the domain unloads.
        /// </summary>
        static FilterExpressionNodeCollection filters = new FilterExpressionNodeCollection();

        public SimpleFilterExpressionProvider() { }

        /// <summary>
        /// Returns the stored instance itself, so any change the caller makes to it also changes
        /// what later loads return.
        /// </summary>
        public override FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey) {
            return filters;
        }

        public override void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters) {
            // Keeps a reference to the caller's collection rather than a copy.
            SimpleFilterExpressionProvider.filters = filters;
        }

        public override FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent) {
            FilterExpressionNodeCollection newNodes = new FilterExpressionNodeCollection();
            // A null parent, or any parent that is not a method block, gets the top-level fields
            // plus the Items method block; children of a method block get Id, Price and Count.
            if (parent == null || parent.NodeType != FilterExpressionNodeType.MethodBlock) {
                newNodes.Add(new FilterExpressionNode("Key1", "Title"));
                newNodes.Add(new FilterExpressionNode("Key2", "Description"));
                newNodes.Add(new FilterExpressionNode("Key3", "Created"));
                newNodes.Add(new FilterExpressionNode("Key4", "Person"));
                // Built as an element node and then switched to MethodBlock, which is what sends
                // requests for its own children to the other branch.
                FilterExpressionNode items = new FilterExpressionNode("Items", "Items");
                items.NodeType = FilterExpressionNodeType.MethodBlock;
                newNodes.Add(items);
            } else {
                // Keys Key1 to Key3 repeat the top-level keys, and GetElementConditions switches
                // on Key alone, so Id gets the same conditions as Title.
                newNodes.Add(new FilterExpressionNode("Key1", "Id"));
                newNodes.Add(new FilterExpressionNode("Key2", "Price"));
                newNodes.Add(new FilterExpressionNode("Key3", "Count"));
            }

            return newNodes;
        }

        public override ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node) {
            ConditionElementCollection conditions = new ConditionElementCollection();

            // node must be non-null. Each field key maps to its own list, and a key not named
            // here, such as Key5, gets an empty collection.
            switch (node.Key) {
                case "Key1":
                    conditions.Add(new ConditionElement(ConditionElementType.Text, "Key1_1", "Equals(Text)", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Integer, "Key1_2", "Equals(Int)", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, "Key1_3", "Start with(Text)", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, "Key1_4", "End with(Text)", string.Empty));
                    break;
                case "Key2":
                    conditions.Add(new ConditionElement(ConditionElementType.Text, "Key2_1", "Equals(Text)", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Integer, "Key2_2", "Equals(Int)", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, "Key2_3", "Start with(Text)", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, "Key2_4", "End with(Text)", string.Empty));
                    break;
                case "Key3":
                    conditions.Add(new ConditionElement(ConditionElementType.Text, "Key3_1", "Equals(Text)", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Integer, "Key3_2", "Equals(Int)", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, "Key3_3", "Start with(Text)", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, "Key3_4", "End with(Text)", string.Empty));
                    break;
                case "Key4":
                    // Select conditions carry their choices in Items; Key4 offers one
                    // single-select condition and one multi-select condition, each with two
                    // choices.
                    ConditionElement sSelect = new ConditionElement(ConditionElementType.SingleSelect, "Key4_1", "Contains 1 value(SingleSelect)", string.Empty);
                    sSelect.Items = new ConditionSelectItemCollection();
                    sSelect.Items.Add(new ConditionSelectItem("1", "test for single", string.Empty));
                    sSelect.Items.Add(new ConditionSelectItem("2", "test 2 for single", string.Empty));
                    conditions.Add(sSelect);

                    ConditionElement mSelect = new ConditionElement(ConditionElementType.MultiSelect, "Key4_2", "Is one of(MultiSelect)", string.Empty);
                    mSelect.Items = new ConditionSelectItemCollection();
                    mSelect.Items.Add(new ConditionSelectItem("Key4_2_1", "Date for key4", string.Empty));
                    mSelect.Items.Add(new ConditionSelectItem("Key4_2_2", "Date for key4 2", string.Empty));
                    conditions.Add(mSelect);
                    break;
                case "Items":
                    // All four conditions on the Items method block compare integers.
                    conditions.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_1", "Equals", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_2", "Not Equals", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_3", "Lesser then", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Integer, "Key_i_4", "Greater then", string.Empty));
                    break;
            }
            
            return conditions;
        }
        /// <summary>
        /// node and expressionPlace are ignored. Every call builds new Sum and Count elements with
        /// app-relative control paths, so callers can change them without affecting later calls.
        /// </summary>
        public override MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node) {
            MethodElementCollection methods = new MethodElementCollection();

            MethodElement sum = new MethodElement("Sum", "Sum", "Sum");
            sum.CustomControlPath = "~/Controls/Sum.ascx";
            methods.Add(sum);

            MethodElement count = new MethodElement("Count", "Count", "Count");
            count.CustomControlPath = "~/Controls/Count.ascx";
            methods.Add(count);

            return methods;
        }
    }
}
