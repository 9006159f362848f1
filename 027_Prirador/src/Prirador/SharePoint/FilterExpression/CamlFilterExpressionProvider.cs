/*
 * Converts between CAML query text and the filter editor's tree of FilterExpressionNode objects,
 * and supplies the conditions the editor may offer for each SharePoint field. Each public entry
 * point turns a "site#web#list" place string into an SPList, keeps it in CurrentList for the call,
 * and clears it in a finally block; FindSPField and LoadConditions depend on that shared list.
 * Loading parses the children of the Where element into nodes, splices nested same-type blocks
 * into their parents, and folds Or blocks of equality tests on one choice, user or lookup field
 * into single IsAnyOf nodes. Saving undoes both steps, regroups nodes into two-child And/Or
 * blocks, and writes them into the Where element of the existing query text. The text is read
 * through LoadCamlString and written through SaveCamlString, which by default use the CamlSource
 * property.
 */
namespace Prirador.SharePoint.FilterExpression
{
    using System;
    using System.Xml;
    using System.Reflection;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using Prirador.SharePoint.FileDeleter.Helpers;

    /// <summary>
    /// Subclasses can change where query text is kept by overriding LoadCamlString and
    /// SaveCamlString, and can change field lookup and visibility through FindSPField and
    /// ShowField.
    /// </summary>
    public class CamlFilterExpressionProvider : FilterExpressionProvider
    {
        #region Constants

        /// <summary>
        /// Joins and splits the parts of an expression place string. Parsing uses String.Split, so
        /// a '#' inside any part adds an extra part and changes which branch
        /// GetListByExpressionPlace takes.
        /// </summary>
        private const char ExpressionPlaceSeparator = '#';

        /// <summary>
        /// And
        /// </summary>
        private const String Condition_And = "And";

        /// <summary>
        /// Or
        /// </summary>
        private const String Condition_Or = "Or";

        /// <summary>
        /// Equals
        /// </summary>
        private const String Condition_Equals = "Eq";

        /// <summary>
        /// Does Not Equal
        /// </summary>
        private const String Condition_NotEquals = "Neq";

        /// <summary>
        /// Greater than or equal to
        /// </summary>
        private const String Condition_GreaterOrEqual = "Geq";

        /// <summary>
        /// Greater than
        /// </summary>
        private const String Condition_Greater = "Gt";

        /// <summary>
        /// Less than or equal to
        /// </summary>
        private const String Condition_LessOrEqual = "Leq";

        /// <summary>
        /// Less than
        /// </summary>
        private const String Condition_Less = "Lt";

        /// <summary>
        /// Date Range
        /// </summary>
        /// <remarks>CAML-UNSUPPORTED</remarks>
        private const String Condition_DateRange = "DateRangesOverlap";

        /// <summary>
        /// Begins With
        /// </summary>
        private const String Condition_Begins = "BeginsWith";

        /// <summary>
        /// Contains
        /// </summary>
        private const String Condition_Contains = "Contains";

        /// <summary>
        /// Is Not Null
        /// </summary>
        private const String Condition_NotNull = "IsNotNull";

        /// <summary>
        /// Is Null
        /// </summary>
        private const String Condition_Null = "IsNull";

        /// <summary>
        /// Value
        /// </summary>
        private const String Element_Value = "Value";

        /// <summary>
        /// Field Reference
        /// </summary>
        private const String Element_FieldRef = "FieldRef";

        /// <summary>
        /// Today
        /// </summary>
        private const String Element_Today = "Today";

        /// <summary>
        /// Name
        /// </summary>
        private const String Attribute_Name = "Name";

        /// <summary>
        /// Type
        /// </summary>
        private const String Attribute_Type = "Type";

        /// <summary>
        /// Lookup Id
        /// </summary>
        private const String Attribute_LookupId = "LookupId";

        /// <summary>
        /// IncludeTimeValue
        /// </summary>
        private const String Attribute_IncludeTimeValue = "IncludeTimeValue";

        /// <summary>
        /// OffsetDays
        /// </summary>
        private const String Attribute_OffsetDays = "OffsetDays";

        /// <summary>
        /// Is True
        /// </summary>
        private const String Condition_IsTrue = "IsTrue";

        /// <summary>
        /// Is False
        /// </summary>
        private const String Condition_IsFalse = "IsFalse";

        /// <summary>
        /// Editor-only key. It is never written as a CAML element name: ConstructCaml writes it as
        /// Eq with a Today element inside Value. The same text is also used as the name of that
        /// inner Today element when reading and writing.
        /// </summary>
        private const String Condition_Today = "Today";

        /// <summary>
        /// Editor-only key. On save it becomes Eq with a Today element that carries
        /// OffsetDays="-1". On load only that exact offset maps back to it.
        /// </summary>
        private const String Condition_Yesterday = "Yesterday";

        /// <summary>
        /// Editor-only key for a multi-value selection. ProcessChoiceIsAnyOf expands it into an Or
        /// of Eq elements before writing, and CorrectChoicesObjectModelIsAnyOfRestored rebuilds it
        /// after reading.
        /// </summary>
        private const String Condition_IsAnyOf = "IsAnyOf";
        #endregion

        /// <summary>
        /// Backing store for the default LoadCamlString and SaveCamlString. It holds the whole
        /// query text, and on save only the contents of its first Where element are replaced.
        /// </summary>
        private String _camlSource;

        public String CamlSource
        {
            get { return this._camlSource; }
            set { this._camlSource = value; }
        }

        /// <summary>
        /// Set only while a public provider call runs, and reset to null in each call's finally
        /// block. Calls on one instance must not overlap. The base FindSPField reads
        /// CurrentList.Fields and needs it to be set.
        /// </summary>
        private SPList _currentList;

        [CLSCompliant(false)]
        protected SPList CurrentList
        {
            get { return this._currentList; }
            set { this._currentList = value; }
        }

        public CamlFilterExpressionProvider()
            : base()
        {
        }

        /// <summary>
        /// Builds the string that GetListByExpressionPlace reads. For example ("S", "W", "L") gives
        /// "S#W#L". siteCollectionUrl is not checked, and String.Format writes null as empty text,
        /// so a null site gives "#W#L": three parts with an empty first part.
        /// </summary>
        public static String CreateExpressionPlace(String siteCollectionUrl, String webUrl, String listName)
        {
            if (webUrl == null) { throw new ArgumentNullException("webUrl"); }
            if (listName == null) { throw new ArgumentNullException("listName"); }
            return String.Format("{0}{1}{2}{3}{4}", siteCollectionUrl, ExpressionPlaceSeparator, webUrl, ExpressionPlaceSeparator, listName);
        }

        /// <summary>
        /// Accepts "siteCollectionUrl#webUrl#listName".
        /// </summary>
        [CLSCompliant(false)]
        public static SPList GetListByExpressionPlace(String expressionPlace)
        {
            // Two parts are read as web and list with an empty site collection URL. Three parts
            // are read as site, web and list. With four or more parts neither branch matches, so
            // all three values stay empty when the lookup runs.
            if (expressionPlace == null) { throw new ArgumentNullException("expressionPlace"); }
            String[] items = expressionPlace.Split(ExpressionPlaceSeparator);

            // A string with no separator has one part and is rejected here, so at least a web and
            // a list name must be given.
            if (items.Length < 2) { throw new ArgumentOutOfRangeException("items"); }

            String siteCollectionUrl = String.Empty;
            String webUrl = String.Empty;
            String listName = String.Empty;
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

            // The list is taken by name from the collection that WebHelper returns for the given
            // site and web.
            return WebHelper.GetWebListsByUrl(siteCollectionUrl, webUrl)[listName];
        }

        #region Utility Functions

        /// <summary>
        /// Returns true only when the field is not hidden, its type is not in the excluded set, and
        /// its internal name is not one of the five listed system names. GetNewElements uses it to
        /// decide which fields can start a new filter row.
        /// </summary>
        [CLSCompliant(false)]
        protected virtual Boolean ShowField(SPField field)
        {
            if (field.Type != SPFieldType.AllDayEvent &&
                field.Type != SPFieldType.Attachments &&
                field.Type != SPFieldType.Computed &&
                field.Type != SPFieldType.ContentTypeId &&
                field.Type != SPFieldType.CrossProjectLink &&
                field.Type != SPFieldType.Error &&
                field.Type != SPFieldType.File &&
                field.Type != SPFieldType.GridChoice &&
                field.Type != SPFieldType.Invalid &&
                field.Type != SPFieldType.MaxItems &&
                field.Type != SPFieldType.ModStat &&
                field.Type != SPFieldType.PageSeparator &&
                field.Type != SPFieldType.Recurrence &&
                field.Type != SPFieldType.ThreadIndex &&
                field.Type != SPFieldType.Threading &&
                field.Type != SPFieldType.WorkflowEventType &&
                field.Type != SPFieldType.WorkflowStatus &&
                !field.Hidden &&
                !field.InternalName.Equals("_CheckinComment") &&
                !field.InternalName.Equals("FolderChildCount") &&
                !field.InternalName.Equals("ItemChildCount") &&
                !field.InternalName.Equals("ParentLeafName") &&
                !field.InternalName.Equals("ParentVersionString"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Makes each node key unique while keeping the field's internal name recoverable. For
        /// example "Title" becomes "Title-" followed by a new GUID. And/Or blocks pass an empty
        /// name, so their keys start with "-".
        /// </summary>
        protected String GetNodeKey(String fieldName)
        {
            if (fieldName == null) { throw new ArgumentNullException("fieldName"); }
            return fieldName + "-" + Guid.NewGuid();
        }

        /// <summary>
        /// Returns the text before the first '-', which is the name GetNodeKey put in front. For
        /// block keys it returns an empty string, and FindSPField turns that into null.
        /// </summary>
        protected String GetFieldName(FilterExpressionNode node)
        {
            if (node == null) { throw new ArgumentNullException("node"); }
            String[] items = node.Key.Split('-');
            return items[0];
        }

        #endregion
        #region Information Fetching and Conversion Functions

        /// <summary>
        /// The default ignores both place and key and returns whatever CamlSource holds.
        /// SaveFilters also calls it, to get the text the new Where contents are merged into.
        /// </summary>
        protected virtual String LoadCamlString(String expressionPlace, String expressionKey)
        {
            return CamlSource;
        }

        /// <summary>
        /// Receive a fully formed filterExpression in CAML form from the backend  
        /// and converts it to the powerfilters object model
        /// </summary>
        /// <param name="camlFilterExpression"></param>
        /// <returns></returns>
        private FilterExpressionNodeCollection ConstructObjectModelFromCaml(String camlFilterExpression)
        {
            // Null or empty text yields an empty collection without any XML parsing.
            if (String.IsNullOrEmpty(camlFilterExpression))
            {
                return new FilterExpressionNodeCollection();
            }

            FilterExpressionNodeCollection modelCol = new FilterExpressionNodeCollection();

            XmlDocument xml = new XmlDocument();
            // With no resolver, no external DTDs or entities are fetched while the text is parsed.
            xml.XmlResolver = null;
            xml.LoadXml(camlFilterExpression);

            // The XPath finds the first Where element at any depth, so the input can be a whole
            // Query or just a Where. Without a Where element the result is an empty collection.
            XmlNode nodeWhere = xml.SelectSingleNode("//Where");

            if (nodeWhere != null)
            {
                // The order of these calls matters. Splicing first turns a chain such as Or(Eq a,
                // Or(Eq b, Eq c)) into Or(Eq a, Eq b, Eq c), so the IsAnyOf pass sees all three
                // values in one block.
                this.ConstructObjectModelFromCaml(nodeWhere.ChildNodes, modelCol);
                this.CorrectParsingObjectModelIfOptimizeCaml(modelCol);
                this.CorrectChoicesObjectModelIsAnyOfRestored(modelCol);
            }

            return modelCol;
        }

        private void CorrectParsingObjectModelIfOptimizeCaml(FilterExpressionNodeCollection col)
        {
            // Scans from the end so that removing and inserting at idxColl does not shift the
            // items still to be checked.
            for (Int32 idxColl = col.Count - 1; idxColl >= 0; idxColl--)
            {
                FilterExpressionNode foundedObjNode = col[idxColl];

                // && binds tighter than ||. A node is spliced when its type equals its
                // ParentNode's type, or when it is a top-level And block, because the top-level
                // collection already stands for an And of its items. A top-level Or block is kept.
                if (foundedObjNode.ParentNode != null && foundedObjNode.NodeType == foundedObjNode.ParentNode.NodeType ||
                        foundedObjNode.ParentNode == null && foundedObjNode.NodeType == FilterExpressionNodeType.AndBlock)
                {
                    //NODE AND-AND FOUNDED > ELIMINATE IT AND INSERT YOUR CHILDNODES AT THE POSITTION
                    col.RemoveAt(idxColl);
                    for (int nodeColIdx = 0; nodeColIdx < foundedObjNode.ChildNodes.Count; nodeColIdx++)
                    {
                        col.Insert(idxColl + nodeColIdx, foundedObjNode.ChildNodes[nodeColIdx]);
                    }
                    // The loop's decrement then makes idxColl Count-1, so the scan restarts from
                    // the end and also checks the children that were just spliced in. Each splice
                    // removes one block, so the restarts end.
                    idxColl = col.Count; //HAVE TO REPARSE COL
                }
            }

            // Blocks that were kept are then processed the same way, one level deeper each time.
            foreach (FilterExpressionNode childNode in col)
            {
                if (childNode.HasChildNodes)
                {
                    this.CorrectParsingObjectModelIfOptimizeCaml(childNode.ChildNodes);
                }
            }
        }

        /// <summary>
        /// Replaces an Or block whose children are all Eq elements on the same Choice, MultiChoice,
        /// User or Lookup field with one IsAnyOf node holding the values as a string array. For
        /// example, Or(Eq Color "Red", Eq Color "Blue") becomes IsAnyOf Color ["Red", "Blue"]. Any
        /// other child cancels the rewrite for that block.
        /// </summary>
        private void CorrectChoicesObjectModelIsAnyOfRestored(FilterExpressionNodeCollection col)
        {
            for (Int32 idxColl = col.Count - 1; idxColl >= 0; idxColl--)
            {
                FilterExpressionNode item = col[idxColl];
                if (item.NodeType == FilterExpressionNodeType.OrBlock && item.HasChildNodes)
                {
                    //CHECK IF OrBlock CONTAINS ONLY Choice Eq NODES
                    Boolean foundedIsOrBlockIsAnyOfNode = true;
                    List<String> splitValues = new List<String>();
                    SPField nodeField = null;
                    foreach (FilterExpressionNode childNode in item.ChildNodes)
                    {
                        // The field is taken from the first child only, and later children must
                        // name the same internal name.
                        if (nodeField == null)
                        {
                            String fieldName = this.GetFieldName(childNode);
                            // If the first child is a nested block, its key gives an empty name,
                            // FindSPField returns null, and the Or block is left as it is.
                            nodeField = this.FindSPField(fieldName);
                            if (nodeField == null || nodeField.Type != SPFieldType.Choice && nodeField.Type != SPFieldType.MultiChoice && nodeField.Type != SPFieldType.User && nodeField.Type != SPFieldType.Lookup)
                            {
                                foundedIsOrBlockIsAnyOfNode = false;
                                break;
                            }
                        }

                        if (childNode.NodeType == FilterExpressionNodeType.Element && childNode.Condition.Key == Condition_Equals && nodeField.InternalName == this.GetFieldName(childNode))
                        {
                            splitValues.Add((String)childNode.Value);
                        }
                        else
                        {
                            foundedIsOrBlockIsAnyOfNode = false;
                            break;
                        }
                    }

                    if (foundedIsOrBlockIsAnyOfNode)
                    {
                        // LoadConditions offers IsAnyOf for all four accepted field types, so this
                        // lookup finds it. Replacing at idxColl is safe because the scan runs from
                        // the end.
                        FilterExpressionNode noChangedParent = new FilterExpressionNode(GetNodeKey(nodeField.InternalName), nodeField.Title, this.GetElementConditioni(nodeField.InternalName, Condition_IsAnyOf), splitValues.ToArray());
                        col[idxColl] = noChangedParent;
                    }
                }
            }

            foreach (FilterExpressionNode childNode in col)
            {
                if (childNode.HasChildNodes)
                {
                    this.CorrectChoicesObjectModelIsAnyOfRestored(childNode.ChildNodes);
                }
            }
        }

        /// <summary>
        /// Walks CAML siblings in order. And and Or become block nodes filled by recursion,
        /// DateRangesOverlap throws NotImplementedException, and every other element is read as a
        /// comparison whose element name becomes the condition key.
        /// </summary>
        private void ConstructObjectModelFromCaml(XmlNodeList camlNodes, FilterExpressionNodeCollection col)
        {
            FilterExpressionNode newNode;
            foreach (XmlNode localNode in camlNodes)
            {
                newNode = null;

                // Both selections are relative, so they find only direct FieldRef and Value
                // children of this element.
                XmlNode nodeField = localNode.SelectSingleNode(Element_FieldRef);
                XmlNode nodeValue = localNode.SelectSingleNode(Element_Value);

                switch (localNode.Name)
                {
                    case Condition_And:
                        newNode = new FilterExpressionNode(FilterExpressionNodeType.AndBlock, this.GetNodeKey(String.Empty));
                        this.ConstructObjectModelFromCaml(localNode.ChildNodes, newNode.ChildNodes);
                        break;
                    case Condition_Or:
                        newNode = new FilterExpressionNode(FilterExpressionNodeType.OrBlock, this.GetNodeKey(String.Empty));
                        this.ConstructObjectModelFromCaml(localNode.ChildNodes, newNode.ChildNodes);
                        break;
                    case Condition_DateRange:
                        throw new NotImplementedException(Condition_DateRange);
                    default:
                        String conditionElementKey = localNode.Name;
                        // A comparison element must have a FieldRef with a Name attribute; without
                        // one, reading it here throws NullReferenceException.
                        String fieldName = nodeField.Attributes[Attribute_Name].Value;
                        // type leaves Invalid only when a Value element has a Type attribute whose
                        // text exactly matches an SPFieldType member name, case included.
                        // Otherwise the default branch keeps the raw Value text.
                        SPFieldType type = SPFieldType.Invalid;
                        Object value = null;
                        if (nodeValue != null && nodeValue.Attributes[Attribute_Type] != null)
                        {
                            String attrTypeValue = nodeValue.Attributes[Attribute_Type].Value;
                            // SPFieldType has no UserMulti member. Mapping it to User lets
                            // Enum.Parse succeed. Any other Type name that is not an SPFieldType
                            // member leaves the type Invalid.
                            if (String.Equals(attrTypeValue, "UserMulti", StringComparison.OrdinalIgnoreCase))
                            {
                                attrTypeValue = "User";
                            }
                            if (Enum.IsDefined(typeof(SPFieldType), attrTypeValue))
                            {
                                type = (SPFieldType)Enum.Parse(typeof(SPFieldType), attrTypeValue);
                            }
                        }

                        // The field must exist in CurrentList. If FindSPField returns null,
                        // reading field.Title when the node is built throws.
                        SPField field = this.FindSPField(fieldName);
                        switch (type)
                        {
                            // nodeValue cannot be null here, because type is DateTime only when a
                            // Value element was found.
                            case SPFieldType.DateTime:
                                XmlNode nodeToday = nodeValue.SelectSingleNode(Condition_Today);
                                // For example, Eq on a DateTime Value holding Today with
                                // OffsetDays="-1" loads as Yesterday with no value, and Today with
                                // no offset loads as Today. Any other offset keeps Eq with a null
                                // value. A non-Eq comparison against Today also gets a null value,
                                // because the Value's inner text is empty.
                                if (conditionElementKey == Condition_Equals && nodeValue != null && nodeToday != null)
                                {
                                    if (nodeToday.Attributes[Attribute_OffsetDays] == null)
                                    {
                                        conditionElementKey = Condition_Today;
                                    }
                                    else if (nodeToday.Attributes[Attribute_OffsetDays].Value == "-1")
                                    {
                                        conditionElementKey = Condition_Yesterday;
                                    }
                                }
                                else if (nodeValue != null && !String.IsNullOrEmpty(nodeValue.InnerText))
                                {
                                    // Plain date text is turned into a DateTime. On save,
                                    // CreateBlankQueryElement writes DateTime values back in ISO
                                    // 8601 form.
                                    value = SPUtility.CreateDateTimeFromISO8601DateTimeString(nodeValue.InnerText);
                                }
                                break;
                            case SPFieldType.Boolean:
                                // Eq turns into IsTrue or IsFalse. Text that Boolean.TryParse
                                // accepts wins; otherwise an integer is tried, so "1" gives
                                // IsTrue, "0" gives IsFalse, and text such as "yes" gives IsFalse.
                                // On save these become Eq 1 and Eq 0.
                                if (conditionElementKey == Condition_Equals && nodeValue != null)
                                {
                                    Boolean valueBool;
                                    if (!Boolean.TryParse(nodeValue.InnerText, out valueBool))
                                    {
                                        Int32 valueInt;
                                        if (Int32.TryParse(nodeValue.InnerText, out valueInt))
                                        {
                                            valueBool = (valueInt == 0) ? false : true;
                                        }
                                        else
                                        {
                                            valueBool = false;
                                        }
                                    }

                                    if (valueBool)
                                    {
                                        conditionElementKey = Condition_IsTrue;
                                    }
                                    else
                                    {
                                        conditionElementKey = Condition_IsFalse;
                                    }
                                }
                                else if (nodeValue != null)
                                {
                                    // Other Boolean comparisons keep their raw text.
                                    value = nodeValue.InnerText;
                                }
                                break;
                            case SPFieldType.Number:
                                if (nodeValue != null)
                                {
                                    value = nodeValue.InnerText;
                                }

                                SPFieldNumber fieldNumber = field as SPFieldNumber;
                                // Percentage number fields store fractions, but the editor shows
                                // whole percent, so 0.25 loads as 25. The invariant culture is
                                // tried before the current one, so "0.25" and "0,25" both parse.
                                // Text that parses in neither culture stays as it is.
                                if (value != null && fieldNumber != null && fieldNumber.ShowAsPercentage)
                                {
                                    String valueString = value.ToString();
                                    Double valueNum;
                                    if (Double.TryParse(valueString, NumberStyles.Float, CultureInfo.InvariantCulture, out valueNum) ||
                                        Double.TryParse(valueString, NumberStyles.Any, CultureInfo.CurrentCulture, out valueNum))
                                    {
                                        value = valueNum * 100;
                                    }
                                }
                                break;
                            default:
                                if (nodeValue != null)
                                {
                                    value = nodeValue.InnerText;
                                }
                                break;
                        }

                        // The condition key must be one that LoadConditions offers for the field's
                        // actual type, or GetElementConditioni throws ArgumentException. For
                        // example, Neq against a Boolean field cannot be resolved, because that
                        // set holds only IsTrue, IsFalse, IsNull and IsNotNull.
                        String nodeKey = this.GetNodeKey(fieldName);
                        ConditionElement conditionElement = this.GetElementConditioni(fieldName, conditionElementKey);
                        newNode = new FilterExpressionNode(nodeKey, field.Title, conditionElement, value);
                        break;
                }

                if (newNode != null)
                {
                    col.Add(newNode);
                }
            }
        }

        /// <summary>
        /// Rebuilds the field's condition list and returns the first entry with a matching key, or
        /// throws ArgumentException. Each call rebuilds the full list, which for User and Lookup
        /// fields enumerates users or list items again.
        /// </summary>
        private ConditionElement GetElementConditioni(String fieldName, String conditionKey)
        {
            ConditionElementCollection conditions = this.LoadConditions(fieldName);
            foreach (ConditionElement condition in conditions)
            {
                if (condition.Key == conditionKey)
                {
                    return condition;
                }
            }
            throw new ArgumentException("Cannot find ConditionElement for '" + fieldName + "' field.");
        }

        /// <summary>
        /// Converts a collection of nodes to CAML.
        /// </summary>
        /// <param name="camlFilterExpression">existing CAML query to place the filter into</param>
        /// <returns>returned string    </returns>
        private String ConstructCamlFromObjectModel(String camlFilterExpression, FilterExpressionNodeCollection col)
        {
            // Empty filters with no existing text give an empty string. Empty filters with
            // existing text still go on, so the stored Where ends up empty.
            if (col.Count == 0 && String.IsNullOrEmpty(camlFilterExpression))
            {
                return String.Empty;
            }

            XmlDocument xmlCaml = new XmlDocument();
            xmlCaml.XmlResolver = null;
            // Existing text must contain a Where element, or whereNode is null and clearing it
            // throws. Only the first Where is cleared and refilled, so other parts of the query,
            // such as ordering, are kept.
            if (String.IsNullOrEmpty(camlFilterExpression))
            {
                xmlCaml.LoadXml(@"<Where></Where>");
            }
            else
            {
                xmlCaml.LoadXml(camlFilterExpression);
            }

            XmlNode whereNode = xmlCaml.SelectSingleNode("//Where");
            whereNode.InnerXml = String.Empty;

            // These steps rewrite the caller's collection in place, so after SaveFilters that tree
            // holds expanded and two-child blocks. IsAnyOf expansion must come before regrouping
            // so that its new Or blocks are split into pairs too.
            this.ProcessChoiceIsAnyOf(col, null);
            this.ReduceReverseStructureToBinerStructure(col, null);
            this.ConstructCaml(col, whereNode);

            return xmlCaml.InnerXml;
        }

        /// <summary>
        /// Replaces every IsAnyOf element, at any depth, with an Or block holding one Eq element
        /// per value. For example, IsAnyOf Status ["A", "B", "C"] becomes Or(Eq A, Eq B, Eq C). The
        /// Value must enumerate strings; the foreach cast fails on any other item type.
        /// </summary>
        private void ProcessChoiceIsAnyOf(FilterExpressionNodeCollection col, FilterExpressionNodeType? nodeType)
        {
            for (int idxColl = 0; idxColl < col.Count; idxColl++)
            {
                FilterExpressionNode item = col[idxColl];
                if (item.NodeType == FilterExpressionNodeType.Element && item.Condition.Key == Condition_IsAnyOf)
                {
                    String fieldName = GetFieldName(item);

                    FilterExpressionNode valPart = new FilterExpressionNode(FilterExpressionNodeType.OrBlock, GetNodeKey(String.Empty));
                    foreach (String val in (IEnumerable)item.Value)
                    {
                        // The new Eq nodes use the internal name as their title, and their keys
                        // are built so that GetFieldName returns the same field.
                        valPart.ChildNodes.Add(new FilterExpressionNode(this.GetNodeKey(fieldName), fieldName, this.GetElementConditioni(fieldName, Condition_Equals), val));
                    }

                    col[idxColl] = valPart;
                }
            }

            // Also visits the Or blocks created above, but their Eq children have no children of
            // their own.
            foreach (FilterExpressionNode childNode in col)
            {
                if (childNode.HasChildNodes)
                {
                    this.ProcessChoiceIsAnyOf(childNode.ChildNodes, childNode.NodeType);
                }
            }
        }

        /// <summary>
        /// Regroups each collection so that nested blocks hold at most two children and the top
        /// level holds at most one. Extra items are folded into a new block of the same type on the
        /// left: [A, B, C] inside an Or becomes [Or(A, B), C], and four items give Or(Or(Or(A, B),
        /// C), D).
        /// </summary>
        private void ReduceReverseStructureToBinerStructure(FilterExpressionNodeCollection col, FilterExpressionNodeType? nodeType)
        {
            // A nested And or Or may keep two children. The top level (no nodeType) may keep only
            // one, because Where takes a single condition, so more than one top-level item is
            // wrapped in an And block.
            Int32 min = nodeType.HasValue ? 2 : 1;

            if (col.Count > min)
            {
                //Biner structure blocks can contains only 2 items, need to split col to 2 parts
                FilterExpressionNode newNode = new FilterExpressionNode(nodeType.HasValue ? nodeType.Value : FilterExpressionNodeType.AndBlock, this.GetNodeKey(String.Empty));

                // Moves all but the last min-1 items into the new block. For example, a top-level
                // [A, B, C] gives blockItemsCount 3 and becomes [And(A, B, C)], and recursion then
                // splits that block into And(And(A, B), C).
                Int32 blockItemsCount = col.Count - min + 1;
                //Biner structure blocks can contains only 2 items
                for (Int32 newIdx = 0; newIdx < blockItemsCount; newIdx++)
                {
                    FilterExpressionNode item = col[0];
                    col.RemoveAt(0);
                    newNode.ChildNodes.Add(item);
                }
                col.Insert(0, newNode);
            }

            foreach (FilterExpressionNode childNode in col)
            {
                if (childNode.HasChildNodes)
                {
                    ReduceReverseStructureToBinerStructure(childNode.ChildNodes, childNode.NodeType);
                }
            }

            // Runs after the children have been cleaned, so it sees final child counts. An empty
            // block is removed, for example IsAnyOf with no values, and a one-child block is
            // replaced by its child. So [A, Or()] ends as A.
            for (Int32 idxColl = col.Count - 1; idxColl >= 0; idxColl--)
            {
                FilterExpressionNode item = col[idxColl];
                if (item.NodeType == FilterExpressionNodeType.AndBlock || item.NodeType == FilterExpressionNodeType.OrBlock)
                {
                    if (item.ChildNodes.Count == 0)
                    {
                        col.RemoveAt(idxColl);
                    }
                    else if (item.ChildNodes.Count == 1)
                    {
                        col[idxColl] = item.ChildNodes[0];
                    }
                }
            }
        }

        /// <summary>
        /// Writes nodes as CAML under parentNode. Blocks become And or Or elements, and elements
        /// map editor-only keys back to Eq forms. Any other key is used directly as the element
        /// name, and an element whose value is null gets only a FieldRef.
        /// </summary>
        private void ConstructCaml(FilterExpressionNodeCollection col, XmlNode parentNode)
        {
            foreach (FilterExpressionNode item in col)
            {
                XmlElement node = null;
                switch (item.NodeType)
                {
                    case FilterExpressionNodeType.AndBlock:
                        node = parentNode.OwnerDocument.CreateElement(Condition_And);
                        this.ConstructCaml(item.ChildNodes, node);
                        break;
                    case FilterExpressionNodeType.OrBlock:
                        node = parentNode.OwnerDocument.CreateElement(Condition_Or);
                        this.ConstructCaml(item.ChildNodes, node);
                        break;
                    case FilterExpressionNodeType.Element:
                        if (item.Condition.Key == Condition_Today)
                        {
                            // Passing empty text rather than null makes CreateBlankQueryElement
                            // add a typed Value element, and the Today element is then placed
                            // inside it.
                            node = this.CreateBlankQueryElement(parentNode.OwnerDocument, Condition_Equals, this.GetFieldName(item), String.Empty);
                            XmlElement elementToday = parentNode.OwnerDocument.CreateElement(Condition_Today);
                            node.SelectSingleNode(Element_Value).AppendChild(elementToday);
                        }
                        else if (item.Condition.Key == Condition_Yesterday)
                        {
                            node = this.CreateBlankQueryElement(parentNode.OwnerDocument, Condition_Equals, this.GetFieldName(item), String.Empty);
                            XmlElement elementToday = parentNode.OwnerDocument.CreateElement(Condition_Today);
                            SetAttribute(elementToday, Attribute_OffsetDays, "-1");
                            node.SelectSingleNode(Element_Value).AppendChild(elementToday);
                        }
                        else if (item.Condition.Key == Condition_IsTrue)
                        {
                            node = this.CreateBlankQueryElement(parentNode.OwnerDocument, Condition_Equals, this.GetFieldName(item), "1");
                        }
                        else if (item.Condition.Key == Condition_IsFalse)
                        {
                            node = this.CreateBlankQueryElement(parentNode.OwnerDocument, Condition_Equals, this.GetFieldName(item), "0");
                        }
                        else if (item.Condition.Key == Condition_IsAnyOf)
                        {
                            // IsAnyOf should already have been expanded by ProcessChoiceIsAnyOf,
                            // so reaching it here means that step was skipped.
                            throw new ArgumentException("Choice_IsAnyOf unpack in denormalization step");
                        }
                        else
                        {
                            node = this.CreateBlankQueryElement(parentNode.OwnerDocument, item.Condition.Key, this.GetFieldName(item), item.Value);
                        }
                        break;
                }

                if (node != null)
                {
                    parentNode.AppendChild(node);
                }
            }
        }

        /// <summary>
        /// Builds an element named tagName with a FieldRef child and, when value is not null, a
        /// Value child whose Type is the field's TypeAsString. The field must exist in CurrentList,
        /// because its type is read without a null check.
        /// </summary>
        private XmlElement CreateBlankQueryElement(XmlDocument xmlDocument, String tagName, String fieldName, Object value)
        {
            if (xmlDocument == null) { throw new ArgumentNullException("xmlDocument"); }
            if (tagName == null) { throw new ArgumentNullException("tagName"); }
            if (fieldName == null) { throw new ArgumentNullException("fieldName"); }

            XmlElement rootElement = xmlDocument.CreateElement(tagName);

            XmlElement fieldRef = xmlDocument.CreateElement(Element_FieldRef);
            SetAttribute(fieldRef, Attribute_Name, fieldName);
            rootElement.AppendChild(fieldRef);

            if (value != null)
            {
                XmlElement valueNode = xmlDocument.CreateElement(Element_Value);

                SPField field = this.FindSPField(fieldName);
                SetAttribute(valueNode, Attribute_Type, field.TypeAsString);
                
                //hack to fix lookup values
                if (field.Type == SPFieldType.Lookup || field.Type == SPFieldType.User)
                {
                    // LookupId="True" makes the value be compared as an item ID. That matches the
                    // IDs that LoadConditions uses as item values for user and lookup choices.
                    SetAttribute(fieldRef, Attribute_LookupId, "True");
                }

                //hack to fix datetime Includetimevalue
                SPFieldDateTime fieldDatetime = field as SPFieldDateTime;
                if (fieldDatetime != null && fieldDatetime.DisplayFormat == SPDateTimeFieldFormatType.DateTime) //render "IncludeTimeValue=True" only if DateTime render mode is on
                {
                    SetAttribute(valueNode,
                        Attribute_IncludeTimeValue,
                        "True");
                }

                SPFieldNumber fieldNumber = field as SPFieldNumber;
                // Undoes the percentage scaling done on load: "25" is written as "0.25" in
                // invariant form. Current culture is tried first because a Double loaded for a
                // percentage field is turned into text with ToString, which uses the current
                // culture.
                if (fieldNumber != null && value != null && fieldNumber.ShowAsPercentage)
                {
                    Double valueNum;
                    String valueString = value.ToString();
                    if (Double.TryParse(valueString, NumberStyles.Any, CultureInfo.CurrentCulture, out valueNum) ||
                     Double.TryParse(valueString, NumberStyles.Any, CultureInfo.InvariantCulture, out valueNum))
                    {
                        value = (valueNum / 100).ToString(CultureInfo.InvariantCulture);
                    }
                }
                //end hack to lookup values
                if (value is DateTime)
                {
                    // DateTime values are written in ISO 8601 form, which is what loading reads
                    // back. Any other value is written with ToString.
                    valueNode.InnerText = SPUtility.CreateISO8601DateTimeFromSystemDateTime((DateTime)value);
                }
                else
                {
                    valueNode.InnerText = value.ToString();
                }

                rootElement.AppendChild(valueNode);
            }

            return rootElement;
        }

        /// <summary>
        /// Returns the first field of CurrentList whose internal name matches exactly, or null for
        /// an empty name or no match. Any exception while reading a field is ignored and the scan
        /// continues.
        /// </summary>
        [CLSCompliant(false)]
        protected virtual SPField FindSPField(String internalName)
        {
            if (String.IsNullOrEmpty(internalName))
            {
                return null;
            }

            SPFieldCollection fields = CurrentList.Fields;

            for (Int32 i = 0; i < fields.Count; i++)
            {
                try
                {
                    Object obj = fields[i];
                    if (obj is SPField)
                    {
                        SPField field = obj as SPField;
                        if (field.InternalName == internalName)
                        {
                            return field;
                        }
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Reuses an existing attribute of that name or creates and appends a new one, then sets
        /// its value. Calling it twice therefore overwrites instead of adding a duplicate.
        /// </summary>
        private static XmlAttribute SetAttribute(XmlElement node, String name, String value)
        {
            if (node == null) { throw new ArgumentNullException("node"); }
            if (name == null) { throw new ArgumentNullException("name"); }

            XmlAttribute newNode = null;
            if (node.HasAttribute(name))
            {
                newNode = node.GetAttributeNode(name);
            }
            else
            {
                newNode = node.OwnerDocument.CreateAttribute(name);
                newNode = node.Attributes.Append(newNode);
            }

            newNode.Value = value;

            return newNode;
        }

        /// <summary>
        /// The default keeps the text in CamlSource. Overrides receive the merged query text built
        /// from the text LoadCamlString returned.
        /// </summary>
        protected virtual void SaveCamlString(String expressionPlace, String expressionKey, String strCaml)
        {
            CamlSource = strCaml;
        }

        /// <summary>
        /// Determines a list of possible verbs/terms for a given field
        /// </summary>
        private ConditionElementCollection LoadConditions(String fieldKey)
        {
            // A name not found in CurrentList leaves type Invalid and falls through to the default
            // text set of comparisons.
            SPField field = this.FindSPField(fieldKey);

            ConditionElementCollection conditionElements = new ConditionElementCollection();
            SPFieldType type = SPFieldType.Invalid;

            if (field != null)
            {
                type = field.Type;
            }

            switch (type)
            {
                // Final order is Today, Yesterday, the six comparisons, IsNull and IsNotNull. Only
                // the six comparisons get a control type, because the other four are added after
                // that loop.
                case SPFieldType.DateTime:
                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_Equals, "Equals", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_NotEquals, "Does not equal", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_GreaterOrEqual, "Is greater than or equal to", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_Greater, "Is greater than", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_LessOrEqual, "Is less than or equal to", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_Less, "Is less than", String.Empty));

                    SPFieldDateTime fieldDatetime = field as SPFieldDateTime;
                    // field is not null here, because type is DateTime only when a field was
                    // found. A field that shows date and time gets DateTimeFilterControl; a
                    // date-only field gets DateFilterControl.
                    if (fieldDatetime.DisplayFormat == SPDateTimeFieldFormatType.DateTime)
                    {
                        foreach (ConditionElement ce in conditionElements)
                        {
                            ce.CustomControlType =
                                GetBridgeTypeString(typeof(DateTimeFilterControl));
                        }
                    }
                    else
                    {
                        foreach (ConditionElement ce in conditionElements)
                        {
                            ce.CustomControlType =
                                GetBridgeTypeString(typeof(DateFilterControl));
                        }
                    }

                    conditionElements.Insert(0, new ConditionElement(ConditionElementType.Custom, Condition_Today, "Today", String.Empty));
                    conditionElements.Insert(1, new ConditionElement(ConditionElementType.Custom, Condition_Yesterday, "Yesterday", String.Empty));

                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_Null, "Is null", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_NotNull, "Is not null", String.Empty));

                    break;
                case SPFieldType.Boolean:
                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_IsTrue, "Is true", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_IsFalse, "Is false", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_Null, "Is null", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_NotNull, "Is not null", String.Empty));
                    break;
                case SPFieldType.Choice:
                case SPFieldType.MultiChoice:
                    ConditionSelectItemCollection col = new ConditionSelectItemCollection();

                    // Each choice text serves as both the item value and its label. Eq, Neq and
                    // IsAnyOf share this item set, while the null checks are added afterwards
                    // without items.
                    foreach (String value in ((SPFieldMultiChoice)field).Choices)
                    {
                        col.Add(new ConditionSelectItem(value, value, String.Empty));
                    }

                    conditionElements.Add(new ConditionElement(ConditionElementType.SingleSelect, Condition_Equals, "Equals", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.SingleSelect, Condition_NotEquals, "Does not equal", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.MultiSelect, Condition_IsAnyOf, "Is any of", String.Empty));

                    foreach (ConditionElement ce in conditionElements)
                    {
                        ce.Items = col;
                    }

                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_Null, "Is null", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_NotNull, "Is not null", String.Empty));
                    break;
                case SPFieldType.User:
                    ConditionSelectItemCollection usersSelectItems = new ConditionSelectItemCollection();
                    // Lists every user of the root web of the current request's site, so an
                    // SPContext must be available. The value is the user ID and the label is the
                    // user's name.
                    foreach (SPUser user in SPContext.Current.Site.RootWeb.AllUsers)
                    {
                        usersSelectItems.Add(new ConditionSelectItem(user.ID.ToString(), user.Name, String.Empty));
                    }

                    conditionElements.Add(new ConditionElement(ConditionElementType.SingleSelect, Condition_Equals, "Equals", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.SingleSelect, Condition_NotEquals, "Does not equal", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.MultiSelect, Condition_IsAnyOf, "Is any of", String.Empty));

                    foreach (ConditionElement ce in conditionElements)
                    {
                        ce.Items = usersSelectItems;
                    }
                    
                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_Null, "Is null", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_NotNull, "Is not null", String.Empty));
                    break;
                case SPFieldType.Lookup:
                    ConditionSelectItemCollection lookupSelectItems = new ConditionSelectItemCollection();
                    SPFieldLookup lookupField = (SPFieldLookup)field;
                    Guid lookupWebId = lookupField.LookupWebId;
                    // LookupList must be GUID text, or the Guid constructor throws
                    // FormatException.
                    SPList lookupList = WebHelper.GetWebLists(lookupWebId)[new Guid(lookupField.LookupList)];
                    if (lookupList != null)
                    {
                        SPQuery batchQuery = new SPQuery();
                        // An empty SPQuery reads the lookup list's items. Each item's ID becomes
                        // the value, and the text of its lookup column becomes the label, empty
                        // when null.
                        foreach (SPListItem lookuplisstItem in lookupList.GetItems(batchQuery))
                        {
                            Object valueObject = lookuplisstItem[lookupField.LookupField];
                            lookupSelectItems.Add(new ConditionSelectItem(lookuplisstItem.ID.ToString(), valueObject == null ? String.Empty : valueObject.ToString(), ""));
                        }
                        // The web that GetWebLists opened is done with.
                        lookupList.ParentWeb.Dispose();
                    }

                    conditionElements.Add(new ConditionElement(ConditionElementType.SingleSelect, Condition_Equals, "Equals", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.SingleSelect, Condition_NotEquals, "Does not equal", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.MultiSelect, Condition_IsAnyOf, "Is any of", String.Empty));

                    foreach (ConditionElement ce in conditionElements)
                    {
                        ce.Items = lookupSelectItems;
                    }

                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_Null, "Is null", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_NotNull, "Is not null", String.Empty));
                    break;
                default:
                    // Used for every other field type and for fields that cannot be found: eight
                    // text comparisons plus the null checks.
                    conditionElements.Add(new ConditionElement(ConditionElementType.Text, Condition_Equals, "Equals", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Text, Condition_NotEquals, "Does not equal", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Text, Condition_GreaterOrEqual, "Is greater than or equal to", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Text, Condition_Greater, "Is greater than", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Text, Condition_LessOrEqual, "Is less than or equal to", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Text, Condition_Less, "Is less than", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Text, Condition_Begins, "Begins with", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Text, Condition_Contains, "Contains", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_Null, "Is null", String.Empty));
                    conditionElements.Add(new ConditionElement(ConditionElementType.Custom, Condition_NotNull, "Is not null", String.Empty));
                    break;
            }

            return conditionElements;
        }

        /// <summary>
        /// Produces "type name, assembly name" text. Generic types use FullName with the short
        /// assembly name; other types use ToString with the full assembly display name.
        /// </summary>
        private static String GetBridgeTypeString(Type type)
        {
            if (type == null) { throw new ArgumentNullException("type"); }

            if (type.IsGenericType)
            {
                return GetBridgeTypeString(type.FullName, type.Assembly.GetName().Name);
            }

            return GetBridgeTypeString(type.ToString(), type.Assembly.GetName().FullName);
        }

        private static String GetBridgeTypeString(String typeFullName, String typeAssemblyName)
        {
            if (typeFullName == null) { throw new ArgumentNullException("typeFullName"); }
            if (typeAssemblyName == null) { throw new ArgumentNullException("typeAssemblyName"); }

            return typeFullName + ", " + typeAssemblyName;
        }

        #endregion

        #region FilterExpressionProvider implementation

        public override FilterExpressionNodeCollection LoadFilters(String expressionPlace, String expressionKey)
        {
            // The list is set before the try block, so a bad place string throws before
            // CurrentList changes. The finally block clears it even when parsing throws.
            CurrentList = CamlFilterExpressionProvider.GetListByExpressionPlace(expressionPlace);
            try
            {
                String camlFilterExpression = LoadCamlString(expressionPlace, expressionKey);
                return ConstructObjectModelFromCaml(camlFilterExpression);
            }
            finally
            {
                CurrentList = null;
            }
        }

        public override void SaveFilters(String expressionPlace, String expressionKey, FilterExpressionNodeCollection filters)
        {
            CurrentList = CamlFilterExpressionProvider.GetListByExpressionPlace(expressionPlace);
            try
            {
                // Existing text is loaded first so that the new Where contents replace only that
                // element's contents.
                String camlFilterExpression = this.ConstructCamlFromObjectModel(LoadCamlString(expressionPlace, expressionKey), filters);
                SaveCamlString(expressionPlace, expressionKey, camlFilterExpression);
            }
            finally
            {
                CurrentList = null;
            }
        }

        /// <summary>
        /// Offers one bare node per field that ShowField accepts. Each key is built from the
        /// field's internal name and each node shows the field's title, and the result is sorted
        /// with SortByName. Fields that throw while being read are skipped.
        /// </summary>
        public override FilterExpressionNodeCollection GetNewElements(String expressionPlace, FilterExpressionNode parent)
        {
            CurrentList = CamlFilterExpressionProvider.GetListByExpressionPlace(expressionPlace);
            try
            {
                FilterExpressionNodeCollection filters = new FilterExpressionNodeCollection();
                SPFieldCollection fields = CurrentList.Fields;
                for (Int32 i = 0; i < fields.Count; i++)
                {
                    try
                    {
                        Object obj = fields[i];
                        if (obj is SPField)
                        {
                            SPField field = obj as SPField;
                            if (ShowField(field))
                            {
                                filters.Add(new FilterExpressionNode(this.GetNodeKey(field.InternalName), field.Title));
                            }
                        }
                    }
                    catch { }
                }

                return filters.SortByName();
            }
            finally
            {
                CurrentList = null;
            }
        }

        public override ConditionElementCollection GetElementConditions(String expressionPlace, FilterExpressionNode node)
        {
            CurrentList = CamlFilterExpressionProvider.GetListByExpressionPlace(expressionPlace);
            try
            {
                // The field name comes from the part of the node's key before the first '-'.
                ConditionElementCollection conditions = LoadConditions(GetFieldName(node));
                return conditions;
            }
            finally
            {
                CurrentList = null;
            }
        }

        public override MethodElementCollection GetElementMethods(String expressionPlace, FilterExpressionNode node)
        {
            CurrentList = CamlFilterExpressionProvider.GetListByExpressionPlace(expressionPlace);
            try
            {
                // No methods are offered, but the place string is still resolved first, so an
                // invalid place fails the same way as in the other calls.
                MethodElementCollection conditions = new MethodElementCollection();
                return conditions;
            }
            finally
            {
                CurrentList = null;
            }
        }

        #endregion
    }
}
