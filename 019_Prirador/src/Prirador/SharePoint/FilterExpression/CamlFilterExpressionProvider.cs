/*
 * Converts between the Where clause of a stored CAML query and a tree of FilterExpressionNode
 * objects, for filter editing on one SharePoint list. Each public override first resolves the list
 * from an expression place string of the form site#web#list into CurrentList. It then does its
 * work and clears CurrentList in a finally block, so FindSPField and GetConditions work only
 * inside those calls. LoadFilters parses the XML with ParseNodes, flattens redundant And/Or
 * nesting and folds Or groups of Eq tests into IsAnyOf nodes. SaveFilters reverses this: it
 * expands IsAnyOf, nests nodes into the two-operand And/Or form and writes them back into the
 * Where element. GetNewElements and GetElementConditions supply the fields and the per-type
 * conditions offered for new nodes, and storage goes through the virtual LoadCamlString and
 * SaveCamlString.
 */
namespace Prirador.SharePoint.FilterExpression
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Taxonomy;
    using Microsoft.SharePoint.Utilities;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using System.Xml;
    using System.Xml.XPath;
    using Prirador.SharePoint.BulkCheckIn.Helpers;

    public class CamlFilterExpressionProvider : FilterExpressionProvider
    {
        private const char PlaceSeparator = '#';
        private const string AndTag = "And";
        private const string OrTag = "Or";
        private const string EqTag = "Eq";
        private const string NeqTag = "Neq";
        private const string GeqTag = "Geq";
        private const string GtTag = "Gt";
        private const string LeqTag = "Leq";
        private const string LtTag = "Lt";
        private const string DateRangesOverlapTag = "DateRangesOverlap";
        private const string BeginsWithTag = "BeginsWith";
        private const string ContainsTag = "Contains";
        private const string IsNotNullTag = "IsNotNull";
        private const string IsNullTag = "IsNull";
        private const string ValueTag = "Value";
        private const string FieldRefTag = "FieldRef";
        private const string TodayTag = "Today";
        private const string NameAttribute = "Name";
        private const string TypeAttribute = "Type";
        private const string LookupIdAttribute = "LookupId";
        private const string IncludeTimeValueAttribute = "IncludeTimeValue";
        private const string OffsetDaysAttribute = "OffsetDays";
        private const string IsTrueCondition = "IsTrue";
        private const string IsFalseCondition = "IsFalse";
        private const string TodayCondition = "Today";
        private const string YesterdayCondition = "Yesterday";
        private const string IsAnyOfCondition = "IsAnyOf";
        /// <summary>
        /// Holds the CAML text that the default LoadCamlString returns and the default
        /// SaveCamlString writes; overrides of those methods may ignore it.
        /// </summary>
        private string camlSource;
        /// <summary>
        /// The list used to resolve field names, types and titles. Each public override sets it
        /// from the expression place for the length of its call and resets it to null in a finally
        /// block.
        /// </summary>
        private SPList currentList;

        /// <summary>
        /// The CAML used by the default storage methods: set it before LoadFilters, and read it
        /// after SaveFilters, when those methods are not overridden.
        /// </summary>
        public string CamlSource
        {
            get
            {
                return this.camlSource;
            }
            set
            {
                this.camlSource = value;
            }
        }

        /// <summary>
        /// Null outside the public overrides; FindSPField and GetConditions read fields through it,
        /// so they only work while one of those calls is running.
        /// </summary>
        [CLSCompliant(false)]
        protected SPList CurrentList
        {
            get
            {
                return this.currentList;
            }
            set
            {
                this.currentList = value;
            }
        }

        public CamlFilterExpressionProvider()
        {
        }

        /// <summary>
        /// Joins the three parts with '#'. A null siteCollectionUrl is formatted as empty, so
        /// (null, "web", "Docs") gives "#web#Docs", which GetListByExpressionPlace splits into
        /// three parts with an empty site URL.
        /// </summary>
        public static string CreateExpressionPlace(string siteCollectionUrl, string webUrl, string listName)
        {
            if (webUrl == null)
            {
                throw new ArgumentNullException("webUrl");
            }
            if (listName == null)
            {
                throw new ArgumentNullException("listName");
            }
            return string.Format("{0}{1}{2}{3}{4}", new object[] { siteCollectionUrl, '#', webUrl, '#', listName });
        }

        /// <summary>
        /// Splits the place on '#'. Two parts are read as web and list with an empty site URL,
        /// three as site, web and list, and fewer than two throw ArgumentOutOfRangeException. The
        /// list is then taken by name from what BulkCheckinUtils.GetWebs returns for the site and
        /// web.
        /// </summary>
        [CLSCompliant(false)]
        public static SPList GetListByExpressionPlace(string expressionPlace)
        {
            if (expressionPlace == null)
            {
                throw new ArgumentNullException("expressionPlace");
            }
            string[] items = expressionPlace.Split(new char[] { '#' });
            if (items.Length < 2)
            {
                throw new ArgumentOutOfRangeException("items");
            }
            string siteCollectionUrl = string.Empty;
            string webUrl = string.Empty;
            string listName = string.Empty;
            if (items.Length == 2)
            {
                webUrl = items[0];
                listName = items[1];
            }
            if (items.Length == 3)
            {
                siteCollectionUrl = items[0];
                webUrl = items[1];
                listName = items[2];
            }
            return BulkCheckinUtils.GetWebs(siteCollectionUrl, webUrl)[listName];
        }

        /// <summary>
        /// Decides which fields GetNewElements offers. A field is shown only if it is not hidden,
        /// its type is not in the excluded set of system-like types (computed, attachments, file,
        /// workflow and others), and its internal name is not one of the five listed columns.
        /// </summary>
        [CLSCompliant(false)]
        protected virtual bool ShowField(SPField field)
        {
            if ((field.Type != SPFieldType.AllDayEvent) && (field.Type != SPFieldType.Attachments) && (field.Type != SPFieldType.Computed)
                && (field.Type != SPFieldType.ContentTypeId) && (field.Type != SPFieldType.CrossProjectLink) && (field.Type != SPFieldType.Error)
                && (field.Type != SPFieldType.File) && (field.Type != SPFieldType.GridChoice) && (field.Type != SPFieldType.Invalid)
                && (field.Type != SPFieldType.MaxItems) && (field.Type != SPFieldType.ModStat) && (field.Type != SPFieldType.PageSeparator)
                && (field.Type != SPFieldType.Recurrence) && (field.Type != SPFieldType.ThreadIndex) && (field.Type != SPFieldType.Threading)
                && (field.Type != SPFieldType.WorkflowEventType) && (field.Type != SPFieldType.WorkflowStatus) && !field.Hidden
                && !field.InternalName.Equals("_CheckinComment") && !field.InternalName.Equals("FolderChildCount")
                && !field.InternalName.Equals("ItemChildCount") && !field.InternalName.Equals("ParentLeafName")
                && !field.InternalName.Equals("ParentVersionString"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a key from the field name, a dash and a new GUID, so each call gives a distinct
        /// key even when the same field is used twice; GetFieldName recovers the name. Block nodes
        /// are keyed from an empty name, giving a key that begins with the dash.
        /// </summary>
        protected string GetNodeKey(string fieldName)
        {
            if (fieldName == null)
            {
                throw new ArgumentNullException("fieldName");
            }
            return (fieldName + "-" + Guid.NewGuid());
        }

        /// <summary>
        /// Returns the text before the first dash of the key: "Status" followed by a dash and a
        /// GUID gives "Status". A block key gives an empty string, for which FindSPField returns
        /// null.
        /// </summary>
        protected string GetFieldName(FilterExpressionNode node)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            string[] items = node.Key.Split(new char[] { '-' });
            return items[0];
        }

        /// <summary>
        /// Returns the stored CAML for a place and key; the default ignores both arguments and
        /// returns CamlSource. SaveFilters also calls it before building, not only LoadFilters.
        /// </summary>
        protected virtual string LoadCamlString(string expressionPlace, string expressionKey)
        {
            return this.CamlSource;
        }

        /// <summary>
        /// Null or empty CAML, or CAML without a Where element, yields an empty collection.
        /// Flattening runs before collapsing because CollapseOrBlocks only folds an Or whose
        /// children are all direct Eq elements: Or(Eq, Or(Eq, Eq)) must first become Or(Eq, Eq,
        /// Eq).
        /// </summary>
        private FilterExpressionNodeCollection ParseCaml(string camlXml)
        {
            if (string.IsNullOrEmpty(camlXml))
            {
                return new FilterExpressionNodeCollection();
            }
            FilterExpressionNodeCollection nodes = new FilterExpressionNodeCollection();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(camlXml);
            // The descendant search finds the first Where element at any depth, so the query may
            // be wrapped in other elements.
            XmlNode whereNode = doc.SelectSingleNode("//Where");
            if (whereNode != null)
            {
                this.ParseNodes(whereNode.ChildNodes, nodes);
                this.UnpackNestedBlocks(nodes);
                this.CollapseOrBlocks(nodes);
            }
            return nodes;
        }

        /// <summary>
        /// Flattens the tree in place. At the top level, which is read as an implicit And, an
        /// AndBlock is replaced by its children; below it, a block of the same type as its parent
        /// is replaced by its children. For Where And(A, And(B, C)) the result is the three
        /// elements A, B, C.
        /// </summary>
        private void UnpackNestedBlocks(FilterExpressionNodeCollection nodeList)
        {
            for (int i = nodeList.Count - 1; i >= 0; i--)
            {
                bool shouldUnpack;
                FilterExpressionNode node = nodeList[i];
                if (node.ParentNode != null)
                {
                    shouldUnpack = node.NodeType == node.ParentNode.NodeType;
                }
                else
                {
                    shouldUnpack = node.NodeType == FilterExpressionNodeType.AndBlock;
                }
                if (shouldUnpack)
                {
                    nodeList.RemoveAt(i);
                    for (int j = 0; j < node.ChildNodes.Count; j++)
                    {
                        nodeList.Insert(i + j, node.ChildNodes[j]);
                    }
                    // Setting i to Count restarts the backward scan from the last node after the
                    // loop's decrement. Children that were just inserted are checked as well, and
                    // unpacking repeats until no node qualifies.
                    i = nodeList.Count;
                }
            }
            // Only after this level no longer changes are the remaining blocks flattened
            // recursively.
            for (int k = nodeList.Count - 1; k >= 0; k--)
            {
                FilterExpressionNode node = nodeList[k];
                if (node.HasChildNodes)
                {
                    this.UnpackNestedBlocks(node.ChildNodes);
                }
            }
        }

        /// <summary>
        /// Replaces an Or block with one IsAnyOf element when every child is an Eq element on the
        /// same Choice, MultiChoice, Lookup or User field. Or(Eq Color Red, Eq Color Blue) becomes
        /// Color IsAnyOf holding the array Red, Blue; UnpackAnyOfConditions turns it back when
        /// saving.
        /// </summary>
        private void CollapseOrBlocks(FilterExpressionNodeCollection nodeList)
        {
            for (int i = nodeList.Count - 1; i >= 0; i--)
            {
                FilterExpressionNode node = nodeList[i];
                if ((node.NodeType == FilterExpressionNodeType.OrBlock) && node.HasChildNodes)
                {
                    bool areAllElements = true;
                    List<string> values = new List<string>();
                    // The field is resolved once, from the first child; each later child must
                    // carry the same internal name in its key.
                    SPField foundField = null;
                    foreach (FilterExpressionNode subNode in node.ChildNodes)
                    {
                        string fieldName;
                        if (foundField == null)
                        {
                            fieldName = this.GetFieldName(subNode);
                            foundField = this.FindSPField(fieldName);
                            // FindSPField returns null for an unknown column or a nested block,
                            // and the block is then left as it is.
                            if ((foundField == null) || ((foundField.Type != SPFieldType.Choice) && (foundField.Type != SPFieldType.MultiChoice) && (foundField.Type != SPFieldType.Lookup) && (foundField.Type != SPFieldType.User)))
                            {
                                areAllElements = false;
                                break;
                            }
                        }
                        // Only Eq element nodes are compared. A nested block or any other
                        // condition fails the test and stops the collapse.
                        if ((subNode.NodeType == FilterExpressionNodeType.Element) && (subNode.Condition.Key == "Eq") && (foundField.InternalName == this.GetFieldName(subNode)))
                        {
                            // Values are cast to string, the form ParseNodes stores for these four
                            // field types through its default branch.
                            values.Add((string)subNode.Value);
                        }
                        else
                        {
                            areAllElements = false;
                            break;
                        }
                    }
                    if (areAllElements)
                    {
                        // The new node gets a fresh key and the field's title. FindCondition finds
                        // IsAnyOf because GetConditions offers it for each of the four accepted
                        // field types.
                        FilterExpressionNode newNode = new FilterExpressionNode(this.GetNodeKey(foundField.InternalName), foundField.Title, this.FindCondition(foundField.InternalName, IsAnyOfCondition), values.ToArray());
                        nodeList[i] = newNode;
                    }
                }
            }
            // Blocks still in the list, including Or blocks that were checked and rejected, are
            // then searched for nested Or blocks to collapse.
            foreach (FilterExpressionNode node in nodeList)
            {
                if (node.HasChildNodes)
                {
                    this.CollapseOrBlocks(node.ChildNodes);
                }
            }
        }

        /// <summary>
        /// Turns each XML child into a node. And and Or become block nodes whose children are
        /// parsed recursively, and DateRangesOverlap throws NotImplementedException. Any other tag
        /// is a condition: its key is the tag name and its field is the FieldRef Name attribute.
        /// </summary>
        private void ParseNodes(XmlNodeList nodeList, FilterExpressionNodeCollection nodes)
        {
            foreach (XmlNode childNode in nodeList)
            {
                FilterExpressionNode node = null;
                XmlNode fieldRefNode = childNode.SelectSingleNode("FieldRef");
                XmlNode valueNode = childNode.SelectSingleNode("Value");
                string tagName = childNode.Name;
                if (tagName == "And")
                {
                    node = new FilterExpressionNode(FilterExpressionNodeType.AndBlock, this.GetNodeKey(""));
                    this.ParseNodes(childNode.ChildNodes, node.ChildNodes);
                }
                else if (tagName == "Or")
                {
                    node = new FilterExpressionNode(FilterExpressionNodeType.OrBlock, this.GetNodeKey(""));
                    this.ParseNodes(childNode.ChildNodes, node.ChildNodes);
                }
                else if (tagName == "DateRangesOverlap")
                {
                    throw new NotImplementedException("DateRangesOverlap");
                }
                else
                {
                    string condition = childNode.Name;
                    string name = fieldRefNode.Attributes["Name"].Value;
                    SPFieldType type = SPFieldType.Invalid;
                    object value = null;
                    if ((valueNode != null) && (valueNode.Attributes["Type"] != null))
                    {
                        string valueType = valueNode.Attributes["Type"].Value;
                        if (string.Equals(valueType, "UserMulti", StringComparison.OrdinalIgnoreCase))
                        {
                            valueType = "User";
                        }
                        // A value type that is no SPFieldType name, like a missing Type
                        // attribute, leaves the type Invalid and the default branch keeps the raw
                        // text.
                        if (Enum.IsDefined(typeof(SPFieldType), valueType))
                        {
                            type = (SPFieldType)Enum.Parse(typeof(SPFieldType), valueType);
                        }
                    }
                    // The field is looked up by internal name. Its Title becomes the node text,
                    // and its type decides which condition keys FindCondition can match.
                    SPField foundField = this.FindSPField(name);
                    switch (type)
                    {
                        // An Eq with a Today child becomes the Today condition, or Yesterday when
                        // OffsetDays is -1; any other offset keeps Eq with a null value. Without a
                        // Today child, the ISO 8601 text becomes a DateTime, which
                        // CreateConditionElement writes back in the same format.
                        case SPFieldType.DateTime:
                            {
                                XmlNode relativeDateNode = valueNode.SelectSingleNode("Today");
                                if (((condition != "Eq") || (valueNode == null)) || (relativeDateNode == null))
                                {
                                    if ((valueNode != null) && !string.IsNullOrEmpty(valueNode.InnerText))
                                    {
                                        value = SPUtility.CreateDateTimeFromISO8601DateTimeString(valueNode.InnerText);
                                    }
                                }
                                else if (relativeDateNode.Attributes["OffsetDays"] == null)
                                {
                                    condition = "Today";
                                }
                                else if (relativeDateNode.Attributes["OffsetDays"].Value == "-1")
                                {
                                    condition = "Yesterday";
                                }
                                break;
                            }
                        // An Eq on a Boolean becomes IsTrue or IsFalse with no value. "true" or
                        // any nonzero integer such as "1" gives IsTrue, while "false", "0" or text
                        // that parses as neither gives IsFalse. Other tags keep the raw text.
                        case SPFieldType.Boolean:
                            if ((condition == "Eq") && (valueNode != null))
                            {
                                bool boolValue;
                                if (!bool.TryParse(valueNode.InnerText, out boolValue))
                                {
                                    int intValue;
                                    boolValue = int.TryParse(valueNode.InnerText, out intValue) && (intValue != 0);
                                }
                                if (!boolValue)
                                {
                                    condition = "IsFalse";
                                }
                                else
                                {
                                    condition = "IsTrue";
                                }
                            }
                            else if (valueNode != null)
                            {
                                value = valueNode.InnerText;
                            }
                            break;

                        // A percentage column stores the fraction, so a stored 0.25 becomes the
                        // double 25 here, as it is shown. CreateConditionElement divides by 100
                        // when writing the value back.
                        case SPFieldType.Number:
                            {
                                if (valueNode != null)
                                {
                                    value = valueNode.InnerText;
                                }
                                SPFieldNumber f = foundField as SPFieldNumber;
                                if (((value != null) && (f != null)) && f.ShowAsPercentage)
                                {
                                    double dValue;
                                    string numberText = value.ToString();
                                    // The invariant culture is tried first and the current culture
                                    // second, so both "0.25" and "0,25" can parse, whatever the
                                    // server culture.
                                    if (double.TryParse(numberText, NumberStyles.Float, CultureInfo.InvariantCulture, out dValue) || double.TryParse(numberText, NumberStyles.Any, CultureInfo.CurrentCulture, out dValue))
                                    {
                                        value = dValue * 100.0;
                                    }
                                }
                                break;
                            }
                        default:
                            if (valueNode != null)
                            {
                                value = valueNode.InnerText;
                            }
                            break;
                    }
                    // FindCondition throws ArgumentException when the tag is not among the
                    // conditions GetConditions lists for the field's type, for example Neq on a
                    // Boolean field.
                    string nodeKey = this.GetNodeKey(name);
                    ConditionElement conditionElement = this.FindCondition(name, condition);
                    node = new FilterExpressionNode(nodeKey, foundField.Title, conditionElement, value);
                }
                if (node != null)
                {
                    nodes.Add(node);
                }
            }
        }

        /// <summary>
        /// Returns the first condition whose Key equals the given key in the list GetConditions
        /// builds for the field; keys are unique in each list. No match throws ArgumentException.
        /// Each call rebuilds the list, which for User and Lookup fields reads all users or all
        /// lookup items.
        /// </summary>
        private ConditionElement FindCondition(string fieldName, string condition)
        {
            ConditionElementCollection items = this.GetConditions(fieldName);
            foreach (ConditionElement item in items)
            {
                if (item.Key == condition)
                {
                    return item;
                }
            }
            throw new ArgumentException("Cannot find ConditionElement for '" + fieldName + "' field.");
        }

        /// <summary>
        /// Returns an empty string only when there are no nodes and no stored query. Otherwise the
        /// Where element of the stored query, or of a new bare Where, is filled from the nodes. The
        /// expand and group steps rewrite the caller's collection in place.
        /// </summary>
        private string BuildCaml(string baseCamlXml, FilterExpressionNodeCollection nodes)
        {
            if ((nodes.Count == 0) && string.IsNullOrEmpty(baseCamlXml))
            {
                return string.Empty;
            }
            XmlDocument doc = new XmlDocument();
            if (string.IsNullOrEmpty(baseCamlXml))
            {
                doc.LoadXml("<Where></Where>");
            }
            else
            {
                doc.LoadXml(baseCamlXml);
            }
            XmlNode whereNode = doc.SelectSingleNode("//Where");
            // Clearing the old conditions means the nodes fully replace them; with no nodes but a
            // stored query, the result keeps an empty Where element.
            whereNode.InnerXml = string.Empty;
            // Order matters. IsAnyOf must be expanded before grouping so that its Or blocks are
            // nested like any other block, and WriteNodes throws on an IsAnyOf left in the tree.
            this.UnpackAnyOfConditions(nodes, null);
            this.GroupNodes(nodes, null);
            this.WriteNodes(nodes, whereNode);
            return doc.InnerXml;
        }

        /// <summary>
        /// Reverses CollapseOrBlocks in place: each IsAnyOf element becomes an Or block with one Eq
        /// element per value, so Color IsAnyOf Red, Blue becomes Or(Eq Color Red, Eq Color Blue).
        /// node.Value must enumerate strings, and only the key's field name matters when the Eq
        /// children are written.
        /// </summary>
        private void UnpackAnyOfConditions(FilterExpressionNodeCollection nodeList, FilterExpressionNodeType? parentNodeType)
        {
            for (int i = 0; i < nodeList.Count; i++)
            {
                FilterExpressionNode node = nodeList[i];
                if ((node.NodeType == FilterExpressionNodeType.Element) && (node.Condition.Key == "IsAnyOf"))
                {
                    string fieldName = this.GetFieldName(node);
                    FilterExpressionNode newParentNode = new FilterExpressionNode(FilterExpressionNodeType.OrBlock, this.GetNodeKey(string.Empty));
                    foreach (string value in (IEnumerable)node.Value)
                    {
                        newParentNode.ChildNodes.Add(new FilterExpressionNode(this.GetNodeKey(fieldName), fieldName, this.FindCondition(fieldName, "Eq"), value));
                    }
                    nodeList[i] = newParentNode;
                }
            }
            // The recursion reaches IsAnyOf elements nested inside And and Or blocks; the new Or
            // blocks hold only Eq elements, so they need no further expansion.
            foreach (FilterExpressionNode node in nodeList)
            {
                if (node.HasChildNodes)
                {
                    this.UnpackAnyOfConditions(node.ChildNodes, new FilterExpressionNodeType?(node.NodeType));
                }
            }
        }

        /// <summary>
        /// Rewrites the tree into nested pairs, since the written And and Or elements each take two
        /// operands. At the top level, more than one node is wrapped in a single AndBlock. Inside a
        /// block with more than two children, all but the last move into a new block of the same
        /// type, and the recursion repeats this. Top level A, B, C becomes And(A, B, C), then
        /// And(And(A, B), C).
        /// </summary>
        private void GroupNodes(FilterExpressionNodeCollection nodeList, FilterExpressionNodeType? parenNodeType)
        {
            // The top level allows one node and a block allows two. deepLevel is therefore Count
            // at the top level, which moves every node, and Count - 1 inside a block, which leaves
            // the last node beside the new block.
            int conditionalCount = parenNodeType.HasValue ? 2 : 1;
            if (nodeList.Count > conditionalCount)
            {
                FilterExpressionNodeType nodeType = parenNodeType.HasValue ? parenNodeType.Value : FilterExpressionNodeType.AndBlock;
                FilterExpressionNode parentNode = new FilterExpressionNode(nodeType, this.GetNodeKey(""));
                int deepLevel = (nodeList.Count - conditionalCount) + 1;
                for (int i = 0; i < deepLevel; i++)
                {
                    FilterExpressionNode node = nodeList[0];
                    nodeList.RemoveAt(0);
                    parentNode.ChildNodes.Add(node);
                }
                nodeList.Insert(0, parentNode);
            }
            foreach (FilterExpressionNode node in nodeList)
            {
                if (node.HasChildNodes)
                {
                    this.GroupNodes(node.ChildNodes, new FilterExpressionNodeType?(node.NodeType));
                }
            }
            // After the children are grouped, an empty block is dropped and a one-child block is
            // replaced by its child. A one-value IsAnyOf, expanded to Or(Eq), is therefore written
            // as a plain Eq.
            for (int i = nodeList.Count - 1; i >= 0; i--)
            {
                FilterExpressionNode node = nodeList[i];
                if ((node.NodeType == FilterExpressionNodeType.AndBlock) || (node.NodeType == FilterExpressionNodeType.OrBlock))
                {
                    if (node.ChildNodes.Count == 0)
                    {
                        nodeList.RemoveAt(i);
                    }
                    else if (node.ChildNodes.Count == 1)
                    {
                        nodeList[i] = node.ChildNodes[0];
                    }
                }
            }
        }

        /// <summary>
        /// Appends one CAML element per node under camlNode. Blocks become And or Or elements
        /// written recursively; element nodes are written through CreateConditionElement, with the
        /// field name taken from the node key.
        /// </summary>
        private void WriteNodes(FilterExpressionNodeCollection nodeList, XmlNode camlNode)
        {
            foreach (FilterExpressionNode node in nodeList)
            {
                XmlElement newElement = null;
                switch (node.NodeType)
                {
                    case FilterExpressionNodeType.AndBlock:
                        {
                            newElement = camlNode.OwnerDocument.CreateElement("And");
                            this.WriteNodes(node.ChildNodes, newElement);
                            break;
                        }
                    case FilterExpressionNodeType.OrBlock:
                        {
                            newElement = camlNode.OwnerDocument.CreateElement("Or");
                            this.WriteNodes(node.ChildNodes, newElement);
                            break;
                        }
                    case FilterExpressionNodeType.Element:
                        // Today, Yesterday, IsTrue and IsFalse are the synthetic keys that
                        // ParseNodes creates, and they are written back as Eq. Their Values are a
                        // Today element, a Today element with OffsetDays -1, or the values 1 and
                        // 0.
                        if (node.Condition.Key == "Today")
                        {
                            // An empty string is passed, not null, so that a Value element with
                            // its Type attribute is created to hold the Today child.
                            newElement = this.CreateConditionElement(camlNode.OwnerDocument, "Eq", this.GetFieldName(node), string.Empty);
                            XmlElement todayElement = camlNode.OwnerDocument.CreateElement("Today");
                            newElement.SelectSingleNode("Value").AppendChild(todayElement);
                            break;
                        }
                        if (node.Condition.Key == "Yesterday")
                        {
                            newElement = this.CreateConditionElement(camlNode.OwnerDocument, "Eq", this.GetFieldName(node), string.Empty);
                            XmlElement yesterday = camlNode.OwnerDocument.CreateElement("Today");
                            SetAttribute(yesterday, "OffsetDays", "-1");
                            newElement.SelectSingleNode("Value").AppendChild(yesterday);
                            break;
                        }
                        if (node.Condition.Key == "IsTrue")
                        {
                            newElement = this.CreateConditionElement(camlNode.OwnerDocument, "Eq", this.GetFieldName(node), "1");
                            break;
                        }
                        if (node.Condition.Key == "IsFalse")
                        {
                            newElement = this.CreateConditionElement(camlNode.OwnerDocument, "Eq", this.GetFieldName(node), "0");
                            break;
                        }
                        if (node.Condition.Key == "IsAnyOf")
                        {
                            throw new ArgumentException("Choice_IsAnyOf unpack in denormalization step");
                        }
                        // Any other key is used as the tag name itself, such as Neq, Contains or
                        // IsNull. A null value, as ParseNodes leaves for IsNull and IsNotNull,
                        // writes no Value element.
                        newElement = this.CreateConditionElement(camlNode.OwnerDocument, node.Condition.Key, this.GetFieldName(node), node.Value);
                        break;
                }
                if (newElement != null)
                {
                    camlNode.AppendChild(newElement);
                }
            }
        }

        /// <summary>
        /// Builds an element named by the tag with a FieldRef child naming the field and, unless
        /// value is null, a Value child. The Value's Type attribute comes from the list field's
        /// TypeAsString, not from the node.
        /// </summary>
        private XmlElement CreateConditionElement(XmlDocument xmlDocument, string tagName, string fieldName, object value)
        {
            if (xmlDocument == null)
            {
                throw new ArgumentNullException("xmlDocument");
            }
            if (tagName == null)
            {
                throw new ArgumentNullException("tagName");
            }
            if (fieldName == null)
            {
                throw new ArgumentNullException("fieldName");
            }
            XmlElement newElement = xmlDocument.CreateElement(tagName);
            XmlElement fieldRefElement = xmlDocument.CreateElement("FieldRef");
            SetAttribute(fieldRefElement, "Name", fieldName);
            newElement.AppendChild(fieldRefElement);
            if (value != null)
            {
                XmlElement valueElement = xmlDocument.CreateElement("Value");
                SPField field = this.FindSPField(fieldName);
                SetAttribute(valueElement, "Type", field.TypeAsString);
                // The select items that GetConditions offers for Lookup and User fields are keyed
                // by ID, so FieldRef gets LookupId=True to compare on the ID.
                if ((field.Type == SPFieldType.Lookup) || (field.Type == SPFieldType.User))
                {
                    SetAttribute(fieldRefElement, "LookupId", "True");
                }
                SPFieldDateTime dt = field as SPFieldDateTime;
                // IncludeTimeValue is added only for fields that display both date and time;
                // date-only fields get no such attribute.
                if ((dt != null) && (dt.DisplayFormat == SPDateTimeFieldFormatType.DateTime))
                {
                    SetAttribute(valueElement, "IncludeTimeValue", "True");
                }
                SPFieldNumber numberField = field as SPFieldNumber;
                // Turns the shown percentage back into the stored fraction: 25 becomes 0.25, which
                // is written with the invariant culture below. Here the current culture is tried
                // before the invariant one.
                if (((numberField != null) && (value != null)) && numberField.ShowAsPercentage)
                {
                    double dValue;
                    string value2 = value.ToString();
                    if (double.TryParse(value2, NumberStyles.Any, CultureInfo.CurrentCulture, out dValue) || double.TryParse(value2, NumberStyles.Any, CultureInfo.InvariantCulture, out dValue))
                    {
                        value = dValue / 100.0;
                    }
                }
                // DateTime values go out as ISO 8601. A double uses the invariant culture's format
                // and other values use ToString.
                if (value is DateTime)
                {
                    valueElement.InnerText = SPUtility.CreateISO8601DateTimeFromSystemDateTime((DateTime)value);
                }
                else if (value is double)
                {
                    valueElement.InnerText = ((double)value).ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    valueElement.InnerText = value.ToString();
                }
                newElement.AppendChild(valueElement);
            }
            return newElement;
        }

        /// <summary>
        /// Scans the current list's fields for an exact, case-sensitive internal name and returns
        /// null for a null or empty name or when nothing matches. Each field read is wrapped, so a
        /// field that throws is skipped rather than ending the search. Needs CurrentList, which
        /// only the public overrides set.
        /// </summary>
        [CLSCompliant(false)]
        protected virtual SPField FindSPField(string internalName)
        {
            if (string.IsNullOrEmpty(internalName))
            {
                return null;
            }
            SPFieldCollection fldColl = this.CurrentList.Fields;
            for (int i = 0; i < fldColl.Count; i++)
            {
                try
                {
                    object fldObj = fldColl[i];
                    if (fldObj is SPField)
                    {
                        SPField fld = fldObj as SPField;
                        if (fld.InternalName == internalName)
                        {
                            return fld;
                        }
                    }
                }
                catch
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Sets the value on the element's existing attribute of that name, or creates and appends
        /// a new attribute first; the attribute is returned.
        /// </summary>
        private static XmlAttribute SetAttribute(XmlElement node, string name, string value)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            XmlAttribute attr = null;
            if (node.HasAttribute(name))
            {
                attr = node.GetAttributeNode(name);
            }
            else
            {
                attr = node.OwnerDocument.CreateAttribute(name);
                attr = node.Attributes.Append(attr);
            }
            attr.Value = value;
            return attr;
        }

        /// <summary>
        /// Stores the built CAML; the default keeps it in CamlSource and ignores place and key.
        /// </summary>
        protected virtual void SaveCamlString(string expressionPlace, string expressionKey, string strCaml)
        {
            this.CamlSource = strCaml;
        }

        /// <summary>
        /// Builds the conditions offered for a field from its type; an unknown field counts as
        /// Invalid and gets the default text conditions. The keys must match the tag names and
        /// synthetic keys that ParseNodes and WriteNodes use, since FindCondition matches them as
        /// strings.
        /// </summary>
        private ConditionElementCollection GetConditions(string fieldName)
        {
            SPField fld = this.FindSPField(fieldName);
            ConditionElementCollection conditions = new ConditionElementCollection();
            SPFieldType fieldType = SPFieldType.Invalid;
            if (fld != null)
            {
                fieldType = fld.Type;
            }
            switch (fieldType)
            {
                case SPFieldType.DateTime:
                    {
                        conditions.Add(new ConditionElement(ConditionElementType.Custom, "Eq", "Equals", string.Empty));
                        conditions.Add(new ConditionElement(ConditionElementType.Custom, "Neq", "Does not equal", string.Empty));
                        conditions.Add(new ConditionElement(ConditionElementType.Custom, "Geq", "Is greater than or equal to", string.Empty));
                        conditions.Add(new ConditionElement(ConditionElementType.Custom, "Gt", "Is greater than", string.Empty));
                        conditions.Add(new ConditionElement(ConditionElementType.Custom, "Leq", "Is less than or equal to", string.Empty));
                        conditions.Add(new ConditionElement(ConditionElementType.Custom, "Lt", "Is less than", string.Empty));
                        // The six comparisons get a custom control type chosen by whether the
                        // field shows time. Today and Yesterday are inserted at the front and
                        // IsNull and IsNotNull appended only after these loops, so those four
                        // carry no control type.
                        SPFieldDateTime dt = fld as SPFieldDateTime;
                        if (dt.DisplayFormat == SPDateTimeFieldFormatType.DateTime)
                        {
                            foreach (ConditionElement e in conditions)
                            {
                                e.CustomControlType = GetTypeName(typeof(ExtendedCalendar));
                            }
                        }
                        else
                        {
                            foreach (ConditionElement e in conditions)
                            {
                                e.CustomControlType = GetTypeName(typeof(ExtendedSuggestedDateTime));
                            }
                        }
                        conditions.Insert(0, new ConditionElement(ConditionElementType.Custom, "Today", "Today", string.Empty));
                        conditions.Insert(1, new ConditionElement(ConditionElementType.Custom, "Yesterday", "Yesterday", string.Empty));
                        conditions.Add(new ConditionElement(ConditionElementType.Custom, "IsNull", "Is null", string.Empty));
                        conditions.Add(new ConditionElement(ConditionElementType.Custom, "IsNotNull", "Is not null", string.Empty));
                        break;
                    }
                case SPFieldType.Boolean:
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, "IsTrue", "Is true", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, "IsFalse", "Is false", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, "IsNull", "Is null", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, "IsNotNull", "Is not null", string.Empty));
                    break;

                case SPFieldType.Choice:
                case SPFieldType.MultiChoice:
                    {
                        ConditionSelectItemCollection selectChoices = new ConditionSelectItemCollection();
                        // SPFieldChoice derives from SPFieldMultiChoice, so this one cast serves
                        // both types. The choice items are attached only to Eq, Neq and IsAnyOf,
                        // the conditions present when the loop runs.
                        SPFieldMultiChoice choice = fld as SPFieldMultiChoice;
                        foreach (string strChoice in choice.Choices)
                        {
                            selectChoices.Add(new ConditionSelectItem(strChoice, strChoice, string.Empty));
                        }
                        conditions.Add(new ConditionElement(ConditionElementType.SingleSelect, "Eq", "Equals", string.Empty));
                        conditions.Add(new ConditionElement(ConditionElementType.SingleSelect, "Neq", "Does not equal", string.Empty));
                        conditions.Add(new ConditionElement(ConditionElementType.MultiSelect, "IsAnyOf", "Is any of", string.Empty));
                        foreach (ConditionElement e in conditions)
                        {
                            e.Items = selectChoices;
                        }
                        conditions.Add(new ConditionElement(ConditionElementType.Custom, "IsNull", "Is null", string.Empty));
                        conditions.Add(new ConditionElement(ConditionElementType.Custom, "IsNotNull", "Is not null", string.Empty));
                        break;
                    }
                case SPFieldType.User:
                    {
                        ConditionSelectItemCollection selectItems = new ConditionSelectItemCollection();
                        // Offers every user of the root web of the current SharePoint context's
                        // site, keyed by user ID with the user name as text. This depends on
                        // SPContext.Current rather than on the list from the expression place.
                        SPUserCollection users = SPContext.Current.Site.RootWeb.AllUsers;
                        foreach (SPUser user in users)
                        {
                            selectItems.Add(new ConditionSelectItem(user.ID.ToString(), user.Name, string.Empty));
                        }
                        conditions.Add(new ConditionElement(ConditionElementType.SingleSelect, "Eq", "Equals", string.Empty));
                        conditions.Add(new ConditionElement(ConditionElementType.SingleSelect, "Neq", "Does not equal", string.Empty));
                        conditions.Add(new ConditionElement(ConditionElementType.MultiSelect, "IsAnyOf", "Is any of", string.Empty));
                        foreach (ConditionElement e in conditions)
                        {
                            e.Items = selectItems;
                        }
                        conditions.Add(new ConditionElement(ConditionElementType.Custom, "IsNull", "Is null", string.Empty));
                        conditions.Add(new ConditionElement(ConditionElementType.Custom, "IsNotNull", "Is not null", string.Empty));
                        break;
                    }
                case SPFieldType.Lookup:
                    {
                        ConditionSelectItemCollection selectItems = new ConditionSelectItemCollection();
                        SPFieldLookup fldLookup = fld as SPFieldLookup;
                        Guid webId = fldLookup.LookupWebId;
                        // Offers every item of the lookup target list, keyed by item ID with the
                        // looked-up field's value as text, or empty text when that value is null.
                        // When no list is returned, the conditions carry an empty item collection.
                        SPList lookupedList = BulkCheckinUtils.GetWebs(webId)[new Guid(fldLookup.LookupList)];
                        if (lookupedList != null)
                        {
                            SPQuery query = new SPQuery();
                            foreach (SPListItem item in lookupedList.GetItems(query))
                            {
                                object value = item[fldLookup.LookupField];
                                selectItems.Add(new ConditionSelectItem(item.ID.ToString(), (value != null) ? value.ToString() : string.Empty, ""));
                            }
                        }
                        conditions.Add(new ConditionElement(ConditionElementType.SingleSelect, "Eq", "Equals", string.Empty));
                        conditions.Add(new ConditionElement(ConditionElementType.SingleSelect, "Neq", "Does not equal", string.Empty));
                        conditions.Add(new ConditionElement(ConditionElementType.MultiSelect, "IsAnyOf", "Is any of", string.Empty));
                        foreach (ConditionElement e in conditions)
                        {
                            e.Items = selectItems;
                        }
                        conditions.Add(new ConditionElement(ConditionElementType.Custom, "IsNull", "Is null", string.Empty));
                        conditions.Add(new ConditionElement(ConditionElementType.Custom, "IsNotNull", "Is not null", string.Empty));
                        break;
                    }
                default:
                    // The default covers text-like and unresolved fields; all conditions here are
                    // Text except IsNull and IsNotNull, which are Custom.
                    conditions.Add(new ConditionElement(ConditionElementType.Text, "Eq", "Equals", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, "Neq", "Does not equal", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, "Geq", "Is greater than or equal to", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, "Gt", "Is greater than", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, "Leq", "Is less than or equal to", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, "Lt", "Is less than", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, "BeginsWith", "Begins with", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, "Contains", "Contains", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, "IsNull", "Is null", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, "IsNotNull", "Is not null", string.Empty));
                    break;
            }
            return conditions;
        }

        /// <summary>
        /// Builds an assembly-qualified name for CustomControlType. Generic types use FullName with
        /// the short assembly name; other types use ToString with the full assembly name.
        /// CombineTypeName joins the two as "type, assembly".
        /// </summary>
        private static string GetTypeName(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            if (type.IsGenericType)
            {
                return CombineTypeName(type.FullName, type.Assembly.GetName().Name);
            }
            return CombineTypeName(type.ToString(), type.Assembly.GetName().FullName);
        }

        private static string CombineTypeName(string typeFullName, string typeAssemblyName)
        {
            if (typeFullName == null)
            {
                throw new ArgumentNullException("typeFullName");
            }
            if (typeAssemblyName == null)
            {
                throw new ArgumentNullException("typeAssemblyName");
            }
            return (typeFullName + ", " + typeAssemblyName);
        }

        /// <summary>
        /// Resolves the list, reads the CAML for the key and parses it. CurrentList is cleared in
        /// finally even when parsing throws, so no later call sees the list from this one.
        /// </summary>
        public override FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey)
        {
            this.CurrentList = GetListByExpressionPlace(expressionPlace);
            try
            {
                string camlXml = this.LoadCamlString(expressionPlace, expressionKey);
                return this.ParseCaml(camlXml);
            }
            finally
            {
                this.CurrentList = null;
            }
        }

        /// <summary>
        /// Builds CAML from the filters and stores it under the same place and key. The filters
        /// collection is left regrouped and with IsAnyOf expanded after the call.
        /// </summary>
        public override void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters)
        {
            this.CurrentList = GetListByExpressionPlace(expressionPlace);
            try
            {
                // The stored query is loaded first, so the parts outside Where survive the save.
                string camlXml = this.BuildCaml(this.LoadCamlString(expressionPlace, expressionKey), filters);
                this.SaveCamlString(expressionPlace, expressionKey, camlXml);
            }
            finally
            {
                this.CurrentList = null;
            }
        }

        /// <summary>
        /// Offers one unconditioned node per shown field, keyed and titled from the field; fields
        /// that throw when read are skipped. The list is returned in the order SortByName gives.
        /// </summary>
        public override FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent)
        {
            this.CurrentList = GetListByExpressionPlace(expressionPlace);
            try
            {
                FilterExpressionNodeCollection nodes = new FilterExpressionNodeCollection();
                SPFieldCollection fields = this.CurrentList.Fields;
                for (int i = 0; i < fields.Count; i++)
                {
                    try
                    {
                        object fieldObj = fields[i];
                        if (fieldObj is SPField)
                        {
                            SPField fld = fieldObj as SPField;
                            if (this.ShowField(fld))
                            {
                                nodes.Add(new FilterExpressionNode(this.GetNodeKey(fld.InternalName), fld.Title));
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                return nodes.SortByName();
            }
            finally
            {
                this.CurrentList = null;
            }
        }

        /// <summary>
        /// Lists the conditions for the field named in the node key; these are the same lists that
        /// FindCondition searches when parsing and writing.
        /// </summary>
        public override ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node)
        {
            this.CurrentList = GetListByExpressionPlace(expressionPlace);
            try
            {
                ConditionElementCollection conditions = this.GetConditions(this.GetFieldName(node));
                return conditions;
            }
            finally
            {
                this.CurrentList = null;
            }
        }

        /// <summary>
        /// Offers no methods: the list is resolved and an empty collection is returned for every
        /// node.
        /// </summary>
        public override MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node)
        {
            this.CurrentList = GetListByExpressionPlace(expressionPlace);
            try
            {
                MethodElementCollection items = new MethodElementCollection();
                return items;
            }
            finally
            {
                this.CurrentList = null;
            }
        }
    }
}
