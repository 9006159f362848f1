/*
 * Converts between the Where part of a CAML query string and the FilterExpressionNode tree that
 * the filter editor works with, for one SharePoint list named by a "web URL#list name" place
 * string. Each public override first resolves that list into CurrentList, does its work, and
 * clears it in a finally block, because field lookups, condition lists and CAML writing all read
 * the list's fields through FindSPField. Loading parses the XML into nodes, flattens nested blocks
 * of one type, and folds Or groups of Eq tests into a single IsAnyOf node. Saving reverses this:
 * it expands IsAnyOf into Or blocks, regroups siblings into the two-operand And and Or nesting
 * that CAML uses, and writes the result back into the Where element. The CAML text itself is read
 * and stored through the virtual LoadCamlString and SaveCamlString, which by default use the
 * CamlSource property.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Prirador.SharePoint.GridView;


namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// Filter provider backed by CAML text; subclasses can change where the text is kept and which
    /// fields are offered by overriding the virtual members.
    /// </summary>
    public class CamlFilterExpressionProvider : FilterExpressionProvider
    {
        #region Constants

        /// <summary>
        /// Separates the web URL from the list name in an expression place string, as in
        /// "web#Tasks".
        /// </summary>
        const char ExpressionPlaceSeparator = '#';
        const string AndTag = "And";
        const string OrTag = "Or";
        const string EqTag = "Eq";
        const string NeqTag = "Neq";
        const string GeqTag = "Geq";
        const string GtTag = "Gt";
        const string LeqTag = "Leq";
        const string LtTag = "Lt";
        const string DateRangesOverlapTag = "DateRangesOverlap";
        const string BeginsWithTag = "BeginsWith";
        const string ContainsTag = "Contains";
        const string IsNotNullTag = "IsNotNull";
        const string IsNullTag = "IsNull";


        const string ValueTag = "Value";
        const string FieldRefTag = "FieldRef";

        /// <summary>
        /// Name of the CAML element written inside Value for the current date; it has the same text
        /// as TodayConditionTag, but this one is used as an XML element name, not as a condition
        /// key.
        /// </summary>
        const string TodayTag = "Today";
        const string NameTag = "Name";
        const string TypeTag = "Type";
        const string LookupIdTag = "LookupId";
        const string IncludeTimeValueTag = "IncludeTimeValue";
        const string OffsetDaysTag = "OffsetDays";
        /// <summary>
        /// IsTrue and IsFalse are condition keys only; in CAML they are held as Eq with a Value of
        /// 1 or 0.
        /// </summary>
        const string IsTrueTag = "IsTrue";
        const string IsFalseTag = "IsFalse";
        /// <summary>
        /// Condition keys for the date shortcuts; they exist only in the node tree and are written
        /// to CAML as Eq with a Today element, with Yesterday adding OffsetDays="-1".
        /// </summary>
        const string TodayConditionTag = "Today";
        const string YesterdayConditionTag = "Yesterday";
        /// <summary>
        /// IsAnyOf is a tree-only condition key; in CAML it is held as an Or of Eq tests.
        /// </summary>
        const string IsAnyOfTag = "IsAnyOf";

        #endregion


        #region Property: CamlSource
        
        /// <summary>
        /// Holds the CAML text that the default LoadCamlString returns and the default
        /// SaveCamlString replaces; in that default the expression place and key are ignored.
        /// </summary>
        string _camlSource;
        public string CamlSource
        {
            get { return this._camlSource; }
            set { this._camlSource = value; }
        }

        #endregion


        #region Property: CurrentList

        /// <summary>
        /// The list whose fields every helper reads; it is set only for the duration of a public
        /// override call and is null otherwise, and FindSPField and everything built on it depend
        /// on it being set.
        /// </summary>
        SPList _currentList;

        [CLSCompliant(false)]
        protected SPList CurrentList
        {
            get { return this._currentList; }
            set { this._currentList = value; }
        }

        #endregion


        public CamlFilterExpressionProvider()
        {
        }

        /// <summary>
        /// Builds the place string that GetListByExpressionPlace splits; for webUrl "web" and
        /// listName "Tasks" the result is "web#Tasks". Null arguments throw, while empty strings
        /// are accepted here but make GetListByExpressionPlace return null.
        /// </summary>
        public static string CreateExpressionPlace(string webUrl, string listName)
        {
            if (webUrl == null) throw new ArgumentNullException("webUrl");
            if (listName == null) throw new ArgumentNullException("listName");

            return string.Format("{0}{1}{2}", webUrl, ExpressionPlaceSeparator, listName);
        }

        /// <summary>
        /// Reverses CreateExpressionPlace by splitting the text on '#': the first part is the web
        /// URL and the second the list name, and any later parts are ignored. Fewer than two parts
        /// throws ArgumentOutOfRangeException, and an empty URL or name gives null. Otherwise the
        /// list is looked up by name in the PriradorHelper list cache for that web.
        /// </summary>
        [CLSCompliant(false)]
        public static SPList GetListByExpressionPlace(string expressionPlace)
        {
            if (expressionPlace == null) throw new ArgumentNullException("expressionPlace");

            string[] items = expressionPlace.Split(ExpressionPlaceSeparator);
            if (items.Length < 2) throw new ArgumentOutOfRangeException("items");


            string webUrl = items[0];
            string listName = items[1];
            if (string.IsNullOrEmpty(listName) || string.IsNullOrEmpty(webUrl))
            {
                return null;
            }

            SPList list = PriradorHelper.GetListsCache(webUrl)[listName];
            return list;
        }
       

        /// <summary>
        /// Decides which fields GetNewElements offers: fields of the listed system, computed or
        /// structural types are left out, as is every hidden field, and all others are shown. It is
        /// virtual so that a subclass can widen or narrow the set.
        /// </summary>
        [CLSCompliant(false)]
        protected virtual bool ShowField(SPField field)
        {
            if (field.Type == SPFieldType.AllDayEvent ||
                field.Type == SPFieldType.Attachments ||
                field.Type == SPFieldType.Computed ||
                field.Type == SPFieldType.ContentTypeId ||
                field.Type == SPFieldType.CrossProjectLink ||
                field.Type == SPFieldType.Error ||
                field.Type == SPFieldType.File ||
                field.Type == SPFieldType.GridChoice ||
                field.Type == SPFieldType.Invalid ||
                field.Type == SPFieldType.Geolocation ||
                field.Type == SPFieldType.ModStat ||
                field.Type == SPFieldType.PageSeparator ||
                field.Type == SPFieldType.Recurrence ||
                field.Type == SPFieldType.ThreadIndex ||
                field.Type == SPFieldType.Threading ||
                field.Type == SPFieldType.WorkflowEventType ||
                field.Type == SPFieldType.WorkflowStatus)
                return false;

            if (field.Hidden)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Makes a node key from a field name, a dash and a new GUID, so that each node gets a
        /// distinct key even when several nodes filter the same field. Blocks pass an empty name,
        /// which gives a key that starts with the dash.
        /// </summary>
        protected string GetNodeKey(string fieldName)
        {
            if (fieldName == null) throw new ArgumentNullException("fieldName");

            return fieldName + "-" + Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Recovers the field name from a key made by GetNodeKey by taking the text before the
        /// first dash. For a block key, which starts with the dash, the result is an empty string,
        /// which FindSPField turns into null.
        /// </summary>
        protected string GetFieldName(FilterExpressionNode node)
        {
            if (node == null) throw new ArgumentNullException("node");


            string[] key = node.Key.Split('-');
            return key[0];
        }

        
        /// <summary>
        /// Supplies the CAML text for a place and key; the default ignores both and returns
        /// CamlSource. Saving calls it as well, so that the elements of the current text survive
        /// around the rewritten Where.
        /// </summary>
        protected virtual string LoadCamlString(string expressionPlace, string expressionKey)
        {
            return CamlSource;
        }

        /// <summary>
        /// Turns CAML text into the editor's node tree. Null or empty text gives an empty
        /// collection, and so does XML without a Where element; malformed XML throws from LoadXml.
        /// The Where element is searched for anywhere in the document, so a Where nested in a
        /// larger wrapper is accepted as well as a bare Where.
        /// </summary>
        FilterExpressionNodeCollection LoadFilters(string strCaml)
        {
            if (string.IsNullOrEmpty(strCaml))
            {
                return new FilterExpressionNodeCollection();
            }



            FilterExpressionNodeCollection nodes = new FilterExpressionNodeCollection();

            XmlDocument xml_document = new XmlDocument();
            xml_document.LoadXml(strCaml);

            XmlNode where_node = xml_document.SelectSingleNode("//Where");
            if (where_node != null)
            {
                LoadCamlNodes(where_node.ChildNodes, nodes);

                // Flattening must run before folding: it turns nested Or(Or(a, b), c) into Or(a,
                // b, c), so that DenormalizeNodes sees all the Eq tests on one field as siblings
                // of a single Or.
                NormalizeNodes(nodes);
                DenormalizeNodes(nodes);
            }


            return nodes;
        }

        /// <summary>
        /// Flattens the binary nesting that CAML forces. A block whose type matches that of its
        /// ParentNode is replaced by its own children at the same position, and so is any And block
        /// without a parent, since the top level is read as an implicit And. Example: top-level
        /// And(a, Or(b, c)) becomes the two siblings a and Or(b, c). Only after this are the
        /// children of the remaining blocks flattened, by recursion.
        /// </summary>
        private void NormalizeNodes(FilterExpressionNodeCollection nodes)
        {
            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                FilterExpressionNode node = nodes[i];
                if ((node.ParentNode != null && node.NodeType == node.ParentNode.NodeType) ||
                    (node.ParentNode == null && node.NodeType == FilterExpressionNodeType.AndBlock))
                {
                    nodes.RemoveAt(i);
                    for (int j = 0; j < node.ChildNodes.Count; j++)
                    {
                        nodes.Insert(i + j, node.ChildNodes[j]);
                    }

                    // Restarts the backward scan at the last index (the loop decrement follows),
                    // so that children just inserted are checked as well, as in And(And(a, b), c)
                    // becoming a, b, c.
                    i = nodes.Count;
                }
            }

            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                FilterExpressionNode node = nodes[i];
                if (node.HasChildNodes)
                {
                    NormalizeNodes(node.ChildNodes);
                }
            }
        }

        /// <summary>
        /// Replaces each qualifying Or in place, then recurses into every node that still has
        /// children, so that Or blocks nested inside And blocks are folded too.
        /// </summary>
        private void DenormalizeNodes(FilterExpressionNodeCollection nodes)
        {
            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                FilterExpressionNode node = nodes[i];

                // An Or whose children are all Eq conditions on the same choice, multi-choice,
                // lookup or user field becomes one IsAnyOf node holding their values. Any other
                // child or field type leaves the Or as it is.
                if (node.NodeType == FilterExpressionNodeType.OrBlock && node.HasChildNodes)
                {
                    bool composite = true;
                    List<string> values = new List<string>();
                    SPField field = null;

                    foreach (FilterExpressionNode child in node.ChildNodes)
                    {
                        // The field is taken from the first child only; if that child is a block,
                        // its key yields an empty name, no field is found, and the Or is left
                        // unfolded.
                        if (field == null)
                        {
                            string fieldName = GetFieldName(child);
                            field = this.FindSPField(fieldName);
                            if (field == null || field.Type != SPFieldType.Choice &&
                                field.Type != SPFieldType.MultiChoice &&
                                field.Type != SPFieldType.Lookup &&
                                field.Type != SPFieldType.User
                                )
                            {
                                composite = false;
                                break;
                            }
                        }
                        // Every child, the first included, must be an Eq element on that same
                        // internal name; one different field or operator, such as Neq, stops the
                        // folding. Example: Or(Eq Status=A, Eq Status=B) gives IsAnyOf on Status
                        // with the values A and B.
                        if (child.NodeType == FilterExpressionNodeType.Element &&
                            child.Condition.Key == EqTag &&
                            field.InternalName == GetFieldName(child))
                        {
                            values.Add((string)child.Value);
                        }
                        else
                        {
                            composite = false;
                            break;
                        }
                    }
                    if (composite)
                    {
                        // The new node takes a fresh key and the field's title, and its condition
                        // comes from GetFieldConditions, which offers IsAnyOf for exactly these
                        // four field types.
                        FilterExpressionNode chosenNode = new FilterExpressionNode(
                            GetNodeKey(field.InternalName),
                            field.Title,
                            GetCondition(field.InternalName, IsAnyOfTag),
                            values.ToArray()
                            );

                        nodes[i] = chosenNode;
                    }
                }
            }

            foreach (FilterExpressionNode node in nodes)
            {
                if (node.HasChildNodes)
                {
                    DenormalizeNodes(node.ChildNodes);
                }
            }
        }

        /// <summary>
        /// Builds nodes from the CAML elements in xmlNodes and appends them to the given
        /// collection. And and Or become blocks that are filled by recursion, and DateRangesOverlap
        /// throws NotImplementedException. Any other element is read as a comparison: its tag
        /// becomes the condition key, the field is taken from the Name of its FieldRef, and the
        /// value from the text of its Value.
        /// </summary>
        private void LoadCamlNodes(XmlNodeList xmlNodes, FilterExpressionNodeCollection nodes)
        {
            foreach (XmlNode xmlNode in xmlNodes)
            {
                FilterExpressionNode node = null;

                // Both children are looked up for every element, but only comparisons use them; a
                // comparison needs a FieldRef child with a Name attribute.
                XmlNode fieldRefNode = xmlNode.SelectSingleNode(FieldRefTag);
                XmlNode valueNode = xmlNode.SelectSingleNode(ValueTag);

                switch (xmlNode.Name)
                {
                    case AndTag:
                        node = new FilterExpressionNode(FilterExpressionNodeType.AndBlock,
                            GetNodeKey(string.Empty));


                        LoadCamlNodes(xmlNode.ChildNodes, node.ChildNodes);
                        break;

                    case OrTag:
                        node = new FilterExpressionNode(FilterExpressionNodeType.OrBlock,
                            GetNodeKey(string.Empty));

                        LoadCamlNodes(xmlNode.ChildNodes, node.ChildNodes);
                        break;

                    case DateRangesOverlapTag:
                        throw new NotImplementedException("DateRangesOverlap");

                    default:

                        #region Get Parameters From xmlNode

                        string tagName = xmlNode.Name;
                        string fieldName = fieldRefNode.Attributes[NameTag].Value;

                        // The type that picks the branch below comes from the Type attribute of
                        // the Value element, not from the list field; without a Value or a Type it
                        // stays Invalid, which leads to the default branch.
                        SPFieldType fieldType = SPFieldType.Invalid;
                        object value = null;
                        if (valueNode != null && valueNode.Attributes[TypeTag] != null)
                        {
                            string valueType = valueNode.Attributes[TypeTag].Value;
                            // SPFieldType has no UserMulti or LookupMulti member, so they are
                            // read as User and Lookup.
                            // Any other type name it does not know leaves the type Invalid.
                            if (string.Equals(valueType, "UserMulti", StringComparison.OrdinalIgnoreCase))
                            {
                                valueType = "User";
                            }
                            else if (string.Equals(valueType, "LookupMulti", StringComparison.OrdinalIgnoreCase))
                            {
                                valueType = "Lookup";
                            }
                            if (Enum.IsDefined(typeof(SPFieldType), valueType))
                            {
                                fieldType = (SPFieldType)Enum.Parse(typeof(SPFieldType), valueType);
                            }
                        }

                        // The list field supplies the node's title and, for numbers, the
                        // percentage setting.
                        SPField field = FindSPField(fieldName);

                        switch (fieldType)
                        {
                            case SPFieldType.DateTime:

                                XmlNode todayNode = valueNode.SelectSingleNode(TodayTag);
                                // An Eq whose Value holds a Today element becomes the Today
                                // condition when it has no OffsetDays, or Yesterday when
                                // OffsetDays is "-1". Any other offset keeps Eq with no value, and
                                // other operators on Today also get no value, because such a Value
                                // has no text.
                                if (tagName == EqTag && valueNode != null && todayNode != null)
                                {
                                    if (todayNode.Attributes[OffsetDaysTag] == null)
                                    {
                                        tagName = TodayConditionTag;
                                    }
                                    else if (todayNode.Attributes[OffsetDaysTag].Value == "-1")
                                    {
                                        tagName = YesterdayConditionTag;
                                    }
                                }
                                else if (valueNode != null && !string.IsNullOrEmpty(valueNode.InnerText))
                                {
                                    value = SPUtility.CreateDateTimeFromISO8601DateTimeString(valueNode.InnerText);
                                }

                                break;

                            case SPFieldType.Boolean:

                                // An Eq on a boolean becomes IsTrue or IsFalse, since those are
                                // the value conditions GetFieldConditions offers for booleans. The
                                // text is tried as a bool, then as an integer where any non-zero
                                // number means true, and text that is neither counts as false.
                                // Examples: "True" and "1" give IsTrue, while "0" and "yes" give
                                // IsFalse.
                                if (tagName == EqTag && valueNode != null)
                                {
                                    bool k;
                                    if (!bool.TryParse(valueNode.InnerText, out k))
                                    {
                                        int i;
                                        if (int.TryParse(valueNode.InnerText, out i))
                                        {
                                            k = (i == 0) ? false : true;
                                        }
                                        else
                                        {
                                            k = false;
                                        }
                                    }

                                    if (k)
                                        tagName = IsTrueTag;
                                    else
                                        tagName = IsFalseTag;
                                }
                                else if (valueNode != null)
                                {
                                    value = valueNode.InnerText;
                                }
                                break;

                            case SPFieldType.Number:
                                if (valueNode != null)
                                {
                                    value = valueNode.InnerText;
                                }

                                SPFieldNumber fieldNumber = field as SPFieldNumber;
                                // Percentage fields store a fraction, so the editor shows it
                                // multiplied by 100, for example 0.25 becomes 25. CreateCondition
                                // divides by 100 on save. The invariant culture is tried before the
                                // current one, and text that parses in neither is kept
                                // unchanged.
                                if (value != null && fieldNumber != null && fieldNumber.ShowAsPercentage)
                                {
                                    string valueString = value.ToString();
                                    double temp;
                                    if (
                                        double.TryParse(valueString, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out temp) ||
                                        double.TryParse(valueString, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out temp)
                                        )
                                        value = temp * 100;
                                }
                                
                                break;

                            // Every other type, Invalid included, keeps the Value text as a
                            // string; with no Value element the value stays null.
                            default:
                                if (valueNode != null)
                                {
                                    value = valueNode.InnerText;
                                }
                                break;
                        }

                        #endregion

                        // The key keeps the field's internal name so that GetFieldName can recover
                        // it when saving.
                        string nodeKey = GetNodeKey(fieldName);
                        // GetCondition throws ArgumentException when the tag is not among the
                        // conditions the field offers, for example Neq on a boolean field.
                        ConditionElement condition = GetCondition(fieldName, tagName);

                        node = new FilterExpressionNode(nodeKey, field.Title, condition, value);
                        break;
                }


                if (node != null)
                {
                    nodes.Add(node);
                }
            }
        }

        /// <summary>
        /// Returns the ConditionElement whose Key equals conditionName from a freshly built
        /// GetFieldConditions list, so every call rebuilds that list, including the queries for
        /// user or lookup items on those field types. It throws ArgumentException when no condition
        /// matches.
        /// </summary>
        private ConditionElement GetCondition(string fieldName, string conditionName)
        {
            ConditionElementCollection conditions = GetFieldConditions(fieldName);
            foreach (ConditionElement condition in conditions)
            {
                if (condition.Key == conditionName)
                {
                    return condition;
                }
            }

            throw new ArgumentException("Cannot find ConditionElement for '" + fieldName + "' field.");
        }

        /// <summary>
        /// Writes the nodes into the Where element of camlString and returns the XML of the whole
        /// document, so any elements outside Where are kept. With no nodes and no existing text the
        /// result is empty; with no nodes but existing text, the Where element is emptied. The
        /// nodes collection passed in is rewritten in place by the two preparation steps.
        /// </summary>
        private string SaveFilters(string camlString, FilterExpressionNodeCollection nodes)
        {
            if (nodes.Count == 0 && string.IsNullOrEmpty(camlString))
            {
                return string.Empty;
            }

            XmlDocument xmlDocument = new XmlDocument();
            if (string.IsNullOrEmpty(camlString))
            {
                // A new document holds only an empty Where, so the saved text is just the Where
                // element.
                xmlDocument.LoadXml(@"<Where></Where>");
            }
            else
            {
                xmlDocument.LoadXml(camlString);
            }

            XmlNode whereNode = xmlDocument.SelectSingleNode("//Where");
            // The existing conditions are dropped, and the content of Where is rebuilt entirely
            // from the nodes.
            whereNode.InnerXml = string.Empty;


            // The order matters: IsAnyOf must be expanded into Or blocks before the regrouping, so
            // that the new Or blocks are split into pairs too, and SaveCamlNodes throws on any
            // IsAnyOf that is left.
            NormalizeState(nodes, null);
            DenormalizeNodes(nodes, null);
            SaveCamlNodes(nodes, whereNode);

            return xmlDocument.InnerXml;
        }

        /// <summary>
        /// Expands each IsAnyOf element into an Or block with one Eq element per value, then
        /// repeats this in the children of every block. Example: IsAnyOf on Status with the values
        /// A, B and C becomes Or(Eq Status=A, Eq Status=B, Eq Status=C), which DenormalizeNodes
        /// later nests as pairs. The node's Value must be enumerable and must hold strings.
        /// </summary>
        private void NormalizeState(FilterExpressionNodeCollection nodes, FilterExpressionNodeType? parentNodeType)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                FilterExpressionNode node = nodes[i];

                if (node.NodeType == FilterExpressionNodeType.Element && node.Condition.Key == IsAnyOfTag)
                {
                    string fieldName = GetFieldName(node);

                    FilterExpressionNode chosenNode = new FilterExpressionNode(FilterExpressionNodeType.OrBlock,
                        this.GetNodeKey(string.Empty));

                    foreach (string value in (System.Collections.IEnumerable)node.Value)
                    {
                        chosenNode.ChildNodes.Add(new FilterExpressionNode(GetNodeKey(fieldName), fieldName,
                            GetCondition(fieldName, EqTag), value));
                    }

                    nodes[i] = chosenNode;
                }
            }

            foreach (FilterExpressionNode node in nodes)
            {
                if (node.HasChildNodes)
                {
                    NormalizeState(node.ChildNodes, node.NodeType);
                }
            }
        }

        /// <summary>
        /// Regroups siblings so that each block has at most two children and the top level at most
        /// one root, as CAML And and Or take two operands and Where takes one. When there are too
        /// many, the first Count minus limit plus one nodes move into a new block of the parent's
        /// type (And at the top), which is placed first; the recursion then splits that new block
        /// again. Example: the top-level nodes a, b and c first become And(a, b, c), then inside
        /// that block the first two move, giving And(And(a, b), c).
        /// </summary>
        private void DenormalizeNodes(FilterExpressionNodeCollection nodes, FilterExpressionNodeType? parentNodeType)
        {
            // The limit is 2 inside a block and 1 at the top level, where parentNodeType is null.
            int blockCount = parentNodeType.HasValue ? 2 : 1;
            if (nodes.Count > blockCount)
            {
                FilterExpressionNode normalizedNode = new FilterExpressionNode(
                    parentNodeType.HasValue ? parentNodeType.Value : FilterExpressionNodeType.AndBlock,
                    GetNodeKey(string.Empty));

                for (int i = nodes.Count - blockCount + 1; i > 0; i--)
                {
                    FilterExpressionNode child = nodes[0];
                    nodes.RemoveAt(0);
                    normalizedNode.ChildNodes.Add(child);
                }

                nodes.Insert(0, normalizedNode);
            }

            foreach (FilterExpressionNode node in nodes)
            {
                if (node.HasChildNodes)
                {
                    DenormalizeNodes(node.ChildNodes, node.NodeType);
                }
            }

            // After the children are handled, empty blocks are removed and a block with one child
            // is replaced by that child, so that blocks with fewer than two operands are not
            // written. Example: a top-level Or holding only a becomes a.
            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                FilterExpressionNode node = nodes[i];
                if (node.NodeType == FilterExpressionNodeType.AndBlock || node.NodeType == FilterExpressionNodeType.OrBlock)
                {
                    if (node.ChildNodes.Count == 0) nodes.RemoveAt(i);
                    else if (node.ChildNodes.Count == 1) nodes[i] = node.ChildNodes[0];
                }
            }
        }

        /// <summary>
        /// Appends one CAML element per node to parentXmlNode, recursing into And and Or blocks.
        /// Element nodes are written with their condition key as the tag, except for the tree-only
        /// keys: Today and Yesterday become Eq with a Today element inside Value, with Yesterday
        /// adding OffsetDays of -1, and IsTrue and IsFalse become Eq with 1 or 0.
        /// </summary>
        private void SaveCamlNodes(FilterExpressionNodeCollection nodes, XmlNode parentXmlNode)
        {

            foreach (FilterExpressionNode node in nodes)
            {
                XmlElement element = null;
                switch (node.NodeType)
                {
                    case FilterExpressionNodeType.AndBlock:
                        element = parentXmlNode.OwnerDocument.CreateElement(AndTag);
                        SaveCamlNodes(node.ChildNodes, element);
                        break;
                    case FilterExpressionNodeType.OrBlock:
                        element = parentXmlNode.OwnerDocument.CreateElement(OrTag);
                        SaveCamlNodes(node.ChildNodes, element);
                        break;
                    case FilterExpressionNodeType.Element:
                        if (node.Condition.Key == TodayConditionTag)
                        {
                            // An empty string, not null, is passed so that CreateCondition still
                            // creates the Value element with its Type attribute; the Today element
                            // is then added inside it.
                            element = CreateCondition(parentXmlNode.OwnerDocument, EqTag, GetFieldName(node), string.Empty);
                            XmlElement todayNode = parentXmlNode.OwnerDocument.CreateElement(TodayTag);
                            element.SelectSingleNode(ValueTag).AppendChild(todayNode);
                        }
                        else if (node.Condition.Key == YesterdayConditionTag)
                        {
                            element = CreateCondition(parentXmlNode.OwnerDocument, EqTag, GetFieldName(node), string.Empty);
                            XmlElement todayNode = parentXmlNode.OwnerDocument.CreateElement(TodayTag);
                            CreateAttribute(todayNode, OffsetDaysTag, "-1");
                            element.SelectSingleNode(ValueTag).AppendChild(todayNode);
                        }
                        else if (node.Condition.Key == IsTrueTag)
                        {
                            element = CreateCondition(parentXmlNode.OwnerDocument, EqTag, GetFieldName(node), "1");
                        }
                        else if (node.Condition.Key == IsFalseTag)
                        {
                            element = CreateCondition(parentXmlNode.OwnerDocument, EqTag, GetFieldName(node), "0");
                        }
                        else if (node.Condition.Key == IsAnyOfTag)
                        {
                            // NormalizeState expands IsAnyOf before this step in SaveFilters, so
                            // an IsAnyOf found here throws.
                            throw new ArgumentException("Choice_IsAnyOf unpack in denormalization step");
                        }
                        else
                        {
                            // Other keys, among them Eq, Contains and IsNull, are used as the tag
                            // name; a null node Value yields only a FieldRef.
                            element = CreateCondition(parentXmlNode.OwnerDocument, node.Condition.Key, GetFieldName(node), node.Value);
                        }

                        break;
                }

                if (element != null)
                {
                    parentXmlNode.AppendChild(element);
                }
            }
        }

        /// <summary>
        /// Builds one comparison element: a FieldRef naming the field and, when value is not null,
        /// a Value element typed from the TypeAsString of the list field. Lookup and user fields
        /// get LookupId="True" so that the value is compared with the item ID, matching the IDs
        /// that GetFieldConditions offers for them. Dates that are not date-only get
        /// IncludeTimeValue, DateTime values are written as ISO 8601 text, and other values are
        /// written through ToString.
        /// </summary>
        private XmlElement CreateCondition(XmlDocument xmlDocument, string tagName, string fieldName, object value)
        {
            if (xmlDocument == null) throw new ArgumentNullException("xmlDocument");
            if (tagName == null) throw new ArgumentNullException("tagName");
            if (fieldName == null) throw new ArgumentNullException("fieldName");

            XmlElement conditionNode = xmlDocument.CreateElement(tagName);

            XmlElement fieldRef = xmlDocument.CreateElement(FieldRefTag);
            CreateAttribute(fieldRef, NameTag, fieldName);
            conditionNode.AppendChild(fieldRef);

            if (value != null)
            {
                XmlElement valueNode = xmlDocument.CreateElement(ValueTag);

                // The field must exist in CurrentList; it is the field, not the node, that decides
                // the Value type.
                SPField field = this.FindSPField(fieldName);

                CreateAttribute(valueNode, TypeTag, field.TypeAsString);
                if (field.Type == SPFieldType.Lookup || field.Type == SPFieldType.User)
                {
                    CreateAttribute(fieldRef, LookupIdTag, "True");
                }

                SPFieldDateTime fieldDateTime = field as SPFieldDateTime;
                if (fieldDateTime != null && fieldDateTime.DisplayFormat != SPDateTimeFieldFormatType.DateOnly)
                {
                    CreateAttribute(valueNode, IncludeTimeValueTag, "True");
                }


                // Reverses the scaling applied on load for percentage fields, so "25" becomes
                // "0.25", written with the invariant culture. Here the current culture is tried
                // first and the invariant culture second, and text that parses in neither is
                // written unchanged.
                SPFieldNumber fieldNumber = field as SPFieldNumber;
                if (fieldNumber != null && value != null && fieldNumber.ShowAsPercentage)
                {
                    string valueString = value.ToString();
                    double temp;
                    if (
                        double.TryParse(valueString, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out temp) ||
                        double.TryParse(valueString, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out temp)
                        )
                        value = (temp / 100).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }

                if (value is DateTime)
                {
                    valueNode.InnerText = SPUtility.CreateISO8601DateTimeFromSystemDateTime((DateTime)value);
                }
                else
                {
                    valueNode.InnerText = value.ToString();
                }

                conditionNode.AppendChild(valueNode);
            }

            return conditionNode;
        }

        /// <summary>
        /// Finds a field of CurrentList by exact internal name with a linear scan; null or empty
        /// names and names not in the list give null. CurrentList must be set, which the public
        /// overrides do for the duration of their calls.
        /// </summary>
        [CLSCompliant(false)]
        protected virtual SPField FindSPField(string internalName)
        {
            if (string.IsNullOrEmpty(internalName))
            {
                return null;
            }

            foreach (SPField field in this.CurrentList.Fields)
            {
                if (field.InternalName == internalName)
                {
                    return field;
                }
            }

            return null;
        }

        /// <summary>
        /// Sets the named attribute on the node, reusing it when it already exists so that a second
        /// call overwrites instead of adding a duplicate, and returns the attribute.
        /// </summary>
        private static XmlAttribute CreateAttribute(XmlElement node, string name, string textValue)
        {
            if (node == null) throw new ArgumentNullException("node");
            if (name == null) throw new ArgumentNullException("name");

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

            attr.Value = textValue;
            return attr;
        }


        /// <summary>
        /// Stores the CAML produced by SaveFilters; the default ignores the place and key and
        /// replaces CamlSource.
        /// </summary>
        protected virtual void SaveCamlString(string expressionPlace, string expressionKey, string strCaml)
        {
            CamlSource = strCaml;
        }

        /// <summary>
        /// Builds the conditions the editor offers for a field, chosen by its type; a name not
        /// found in CurrentList falls to the default text conditions. Each condition carries a key,
        /// which is either the CAML tag or a tree-only key, a label, and for choice, user and
        /// lookup fields the selectable items.
        /// </summary>
        private ConditionElementCollection GetFieldConditions(string fieldName)
        {
            SPField field = this.FindSPField(fieldName);

            ConditionElementCollection conditions = new ConditionElementCollection();
            SPFieldType type = SPFieldType.Invalid;
            if (field != null)
            {
                type = field.Type;
            }

            switch (type)
            {
                case SPFieldType.DateTime:
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, EqTag, "Equals", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, NeqTag, "Does not equal", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, GeqTag, "Is greater than or equal to", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, GtTag, "Is greater than", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, LeqTag, "Is less than or equal to", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, LtTag, "Is less than", string.Empty));
            

                    // For DateTime fields the editor control depends on the display format:
                    // date-and-time fields use FilterExpressionDateControl and the others use
                    // FExCalendar, with the type string built by GetTypeAssemblyString.
                    SPFieldDateTime fieldDateTime = field as SPFieldDateTime;
                    if (fieldDateTime.DisplayFormat == SPDateTimeFieldFormatType.DateTime)
                    {
                        foreach (ConditionElement condition in conditions)
                        {
                            condition.CustomControlType = GetTypeAssemblyString(typeof(FilterExpressionDateControl));
                        }
                    }
                    else
                    {
                        foreach (ConditionElement condition in conditions)
                        {
                            condition.CustomControlType = GetTypeAssemblyString(typeof(FExCalendar));
                        }
                    }
                    
                    // Today and Yesterday are inserted at the front after the control types are
                    // assigned, and the null tests are appended after that, so these four are not
                    // given the control type set above.
                    conditions.Insert(0, new ConditionElement(ConditionElementType.Custom, TodayConditionTag, "Today", string.Empty));
                    conditions.Insert(1, new ConditionElement(ConditionElementType.Custom, YesterdayConditionTag, "Yesterday", string.Empty));
            
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, IsNullTag, "Is null", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, IsNotNullTag, "Is not null", string.Empty));

                    break;

                // Boolean fields offer no Eq or Neq; on load, Eq is mapped to IsTrue or IsFalse to
                // fit this list.
                case SPFieldType.Boolean:
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, IsTrueTag, "Is true", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, IsFalseTag, "Is false", string.Empty));

                    conditions.Add(new ConditionElement(ConditionElementType.Custom, IsNullTag, "Is null", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, IsNotNullTag, "Is not null", string.Empty));
                    break;

                case SPFieldType.Choice:
                case SPFieldType.MultiChoice:
                    ConditionSelectItemCollection chioceConditions = new ConditionSelectItemCollection();
                    // Choice fields are read through SPFieldMultiChoice, the base class of
                    // SPFieldChoice in SharePoint, and each choice serves as both the value and
                    // the text of its item.
                    foreach (string choice in ((SPFieldMultiChoice)field).Choices)
                    {
                        chioceConditions.Add(new ConditionSelectItem(choice, choice, string.Empty));
                    }

                    conditions.Add(new ConditionElement(ConditionElementType.SingleSelect, EqTag, "Equals", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.SingleSelect, NeqTag, "Does not equal", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.MultiSelect, IsAnyOfTag, "Is any of", string.Empty));

                    // The one item collection is shared by Eq, Neq and IsAnyOf; IsNull and
                    // IsNotNull are added after the loop, so they get none.
                    foreach (ConditionElement condition in conditions)
                    {
                        condition.Items = chioceConditions;
                    }

                    conditions.Add(new ConditionElement(ConditionElementType.Custom, IsNullTag, "Is null", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, IsNotNullTag, "Is not null", string.Empty));
                    break;

                case SPFieldType.User:
                    ConditionSelectItemCollection managerConditions = new ConditionSelectItemCollection();
                    // User items cover every user of the root web of the current site collection,
                    // reached through SPContext, so this needs a current SharePoint request
                    // context; the value is the user ID and the text the user's name.
                    SPUserCollection users = SPContext.Current.Site.RootWeb.AllUsers;
                    foreach (SPUser user in users)
                    {
                        managerConditions.Add(new ConditionSelectItem(user.ID.ToString(), user.Name, string.Empty));
                    }

                    conditions.Add(new ConditionElement(ConditionElementType.SingleSelect, EqTag, "Equals", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.SingleSelect, NeqTag, "Does not equal", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.MultiSelect, IsAnyOfTag, "Is any of", string.Empty));

                    foreach (ConditionElement condition in conditions)
                    {
                        condition.Items = managerConditions;
                    }
                    
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, IsNullTag, "Is null", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, IsNotNullTag, "Is not null", string.Empty));
                    break;

                case SPFieldType.Lookup:

                    ConditionSelectItemCollection lookupConditions = new ConditionSelectItemCollection();
                    SPFieldLookup fieldLookup = field as SPFieldLookup;
                    // Lookup items come from the target list, found through the PriradorHelper
                    // GUID cache for the lookup web, one item per row that an empty SPQuery
                    // returns; the value is the item ID and the text the item's lookup field, or
                    // empty when that is null. If the target list is not found, the three select
                    // conditions get an empty item list.
                    Guid webId = fieldLookup.LookupWebId;

                    SPList sourceList = PriradorHelper.GetListsGuidCache(webId)[new Guid(fieldLookup.LookupList)];
                    if (sourceList != null)
                    {
                        SPQuery query = new SPQuery();
                        foreach (SPListItem item in sourceList.GetItems(query))
                        {
                            object lookupValue = item[fieldLookup.LookupField];
                            lookupConditions.Add(new ConditionSelectItem(item.ID.ToString(), lookupValue == null ? string.Empty : lookupValue.ToString(), ""));
                        }
                    }

                    conditions.Add(new ConditionElement(ConditionElementType.SingleSelect, EqTag, "Equals", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.SingleSelect, NeqTag, "Does not equal", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.MultiSelect, IsAnyOfTag, "Is any of", string.Empty));

                    foreach (ConditionElement condition in conditions)
                    {
                        condition.Items = lookupConditions;
                    }

                    conditions.Add(new ConditionElement(ConditionElementType.Custom, IsNullTag, "Is null", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, IsNotNullTag, "Is not null", string.Empty));
                    break;
          
                // Any other type, unknown fields included, offers text comparisons, among them
                // BeginsWith and Contains.
                default:
                    conditions.Add(new ConditionElement(ConditionElementType.Text, EqTag, "Equals", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, NeqTag, "Does not equal", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, GeqTag, "Is greater than or equal to", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, GtTag, "Is greater than", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, LeqTag, "Is less than or equal to", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, LtTag, "Is less than", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, BeginsWithTag, "Begins with", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Text, ContainsTag, "Contains", string.Empty));

                    conditions.Add(new ConditionElement(ConditionElementType.Custom, IsNullTag, "Is null", string.Empty));
                    conditions.Add(new ConditionElement(ConditionElementType.Custom, IsNotNullTag, "Is not null", string.Empty));
                    break;
            }



            return conditions;
        }

        /// <summary>
        /// Builds a type name string in the "type, assembly" form used to load a type by name.
        /// Generic types use FullName with the short assembly name; other types use ToString with
        /// the full assembly display name, which includes the version, culture and public key
        /// token.
        /// </summary>
        private static string GetTypeAssemblyString(Type type)
        {
            if (type == null) throw new ArgumentNullException("type");

            if (type.IsGenericType)
            {
                return GetTypeAssemblyString(type.FullName, type.Assembly.GetName().Name);
            }

            return GetTypeAssemblyString(type.ToString(), type.Assembly.GetName().FullName);
        }

        private static string GetTypeAssemblyString(string typeFullName, string typeAssemblyName)
        {
            if (typeFullName == null) throw new ArgumentNullException("typeFullName");
            if (typeAssemblyName == null) throw new ArgumentNullException("typeAssemblyName");

            return typeFullName + ", " + typeAssemblyName;
        }

      
        /// <summary>
        /// Loads the filter tree for a place and key. CurrentList is set first because parsing
        /// looks up fields and conditions, and the finally block clears it even when parsing
        /// throws.
        /// </summary>
        public override FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey)
        {
            this.CurrentList = CamlFilterExpressionProvider.GetListByExpressionPlace(expressionPlace);
            try
            {
                string camlString = this.LoadCamlString(expressionPlace, expressionKey);
                return this.LoadFilters(camlString);
            }
            finally
            {
                this.CurrentList = null;
            }
        }

        /// <summary>
        /// Reads the current CAML first so that SaveFilters can keep everything outside Where, then
        /// stores the result through SaveCamlString; the filters collection is modified in place
        /// during the save.
        /// </summary>
        public override void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters)
        {
            this.CurrentList = CamlFilterExpressionProvider.GetListByExpressionPlace(expressionPlace);
            try
            {
                string newCamlString = SaveFilters(LoadCamlString(expressionPlace, expressionKey), filters);

                this.SaveCamlString(expressionPlace, expressionKey, newCamlString);
            }
            finally
            {
                this.CurrentList = null;
            }
        }



        /// <summary>
        /// Offers one new node without a condition for each field that ShowField accepts, keyed by
        /// internal name, titled by display title, and sorted with SortByName.
        /// </summary>
        public override FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent)
        {
            this.CurrentList = CamlFilterExpressionProvider.GetListByExpressionPlace(expressionPlace);
            try
            {
                FilterExpressionNodeCollection nodes = new FilterExpressionNodeCollection();
                foreach (SPField field in this.CurrentList.Fields)
                {
                    if (!ShowField(field))
                    {
                        continue;
                    }

                    nodes.Add(new FilterExpressionNode(GetNodeKey(field.InternalName), field.Title));
                }
                return nodes.SortByName();
            }
            finally
            {
                this.CurrentList = null;
            }
        }

        /// <summary>
        /// Resolves the node's field from its key and returns the conditions for that field; block
        /// keys give the default text conditions.
        /// </summary>
        public override ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node)
        {
            this.CurrentList = CamlFilterExpressionProvider.GetListByExpressionPlace(expressionPlace);
            try
            {
                ConditionElementCollection conditions = this.GetFieldConditions(this.GetFieldName(node));
                return conditions;
            }
            finally
            {
                this.CurrentList = null;
            }
        }

        /// <summary>
        /// Returns an empty method collection, since this provider offers no methods.
        /// </summary>
        public override MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node)
        {
            this.CurrentList = CamlFilterExpressionProvider.GetListByExpressionPlace(expressionPlace);
            try
            {
                MethodElementCollection methods = new MethodElementCollection();
                return methods;
            }
            finally
            {
                this.CurrentList = null;
            }
        }
    }
}
