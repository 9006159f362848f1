/*
 * Converts between the Where part of a CAML query for a SharePoint list and a tree of
 * filter-expression nodes, and supplies the conditions each list field offers. Each public
 * operation first resolves the list from an expression place string into CurrentList, which every
 * field lookup depends on, and clears it again in a finally block. Loading parses the XML into
 * nodes, flattens nested blocks of the same type, then folds an Or of Eq elements on a choice-like
 * field into one IsAnyOf element. Saving reverses this: it expands IsAnyOf, regroups nodes into
 * two-child And and Or blocks, and rewrites only the Where element of the existing CAML. The CAML
 * text is read and written through virtual LoadCamlString and SaveCamlString, which by default use
 * the CamlSource property.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Xml;
using Prirador.SharePoint.Calendar;

namespace Prirador.SharePoint.FilterExpression
{
    public class CamlFilterExpressionProvider : FilterExpressionProvider
	{
		// Constants
		const char DelimiterChar = '#';
		/// <summary>
		/// CAML element names and condition keys. A node whose condition key equals one of these
		/// comparison tags is written back as an element of that name.
		/// </summary>
		const string tagAnd = "And";
		const string tagOr = "Or";
		const string tagEq = "Eq";
		const string tagNeq = "Neq";
		const string tagGeq = "Geq";
		const string tagGt = "Gt";
		const string tagLeq = "Leq";
		const string tagLt = "Lt";
		const string tagDateRangesOverlap = "DateRangesOverlap";
		const string tagBeginsWith = "BeginsWith";
		const string tagContains = "Contains";
		const string tagIsNotNull = "IsNotNull";
		const string tagIsNull = "IsNull";
		const string tagValue = "Value";
		const string tagFieldRef = "FieldRef";
		const string tagToday = "Today";
		const string attrName = "Name";
		const string attrType = "Type";
		const string attrLookupId = "LookupId";
		const string attrIncludeTimeValue = "IncludeTimeValue";
		const string attrOffsetDays = "OffsetDays";
		/// <summary>
		/// Condition keys with no CAML element of their own. They are mapped to and from Eq
		/// elements with fixed values or a Today child.
		/// </summary>
		const string conditionIsTrue = "IsTrue";
		const string conditionIsFalse = "IsFalse";
		const string conditionToday = "Today";
		const string conditionYesterday = "Yesterday";
		const string conditionIsAnyOf = "IsAnyOf";

		// Fields
		private SPList currentList;
		/// <summary>
		/// Backing store for the default LoadCamlString and SaveCamlString. Without an override, a
		/// load returns whatever the last save on this instance produced, and a null value loads as
		/// an empty collection.
		/// </summary>
		private string _camlSource;

		// Properties
		public string CamlSource
		{
			get { return _camlSource; }
			set { _camlSource = value; }
		}
		/// <summary>
		/// Holds the list for the public call in progress. FindSPField and every helper built on it
		/// read this value, so those helpers only work between the assignment at the start of a
		/// public method and the reset in its finally block.
		/// </summary>
		[System.CLSCompliant(false)]
		protected SPList CurrentList
		{
			get { return currentList; }
			set { currentList = value; }
		}


        public CamlFilterExpressionProvider()
		{
		}
		/// <summary>
		/// Joins the three parts with '#'. A null siteCollectionUrl formats as empty, so ("", "w",
		/// "L") gives "#w#L". That string splits back into three parts with an empty site
		/// collection. A null web or list name throws.
		/// </summary>
		public static string CreateExpressionPlace(string siteCollectionUrl, string webUrl, string listName)
		{
			if (webUrl == null)
				throw new ArgumentNullException("webUrl");
			if (listName == null)
				throw new ArgumentNullException("listName");
			return string.Format("{0}{1}{2}{3}{4}", siteCollectionUrl, DelimiterChar, webUrl, DelimiterChar, listName);
		}
		[System.CLSCompliant(false)]
		public static SPList GetListByExpressionPlace(string expressionPlace)
		{
			if (expressionPlace == null)
				throw new ArgumentNullException("expressionPlace");

			// One part throws. Two parts are read as web and list, and three as site collection,
			// web and list. With more than three parts, all three strings stay empty.
			string[] items = expressionPlace.Split(DelimiterChar);
			if (items.Length < 2)
				throw new ArgumentOutOfRangeException("items");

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

			// The list is taken from the collection by name through the indexer, using the
			// collection that ContextHelper returns for the given site collection and web.
			return ContextHelper.GetListCollection(siteCollectionUrl, webUrl)[listName];
		}
		/// <summary>
		/// A field is offered as a filter choice only when it is visible and its type is not one of
		/// the excluded types. GetNewElements calls this for each field, and subclasses can
		/// override it to change the set.
		/// </summary>
		[System.CLSCompliant(false)]
		protected virtual bool ShowField(SPField field)
		{
			if ((field.Type != SPFieldType.AllDayEvent) &&
					(field.Type != SPFieldType.Attachments) &&
					(field.Type != SPFieldType.Computed) &&
					(field.Type != SPFieldType.ContentTypeId) &&
					(field.Type != SPFieldType.CrossProjectLink) &&
					(field.Type != SPFieldType.Error) &&
					(field.Type != SPFieldType.File) &&
					(field.Type != SPFieldType.GridChoice) &&
					(field.Type != SPFieldType.Invalid) &&
					(field.Type != SPFieldType.MaxItems) &&
					(field.Type != SPFieldType.ModStat) &&
					(field.Type != SPFieldType.PageSeparator) &&
					(field.Type != SPFieldType.Recurrence) &&
					(field.Type != SPFieldType.ThreadIndex) &&
					(field.Type != SPFieldType.Threading) &&
					(field.Type != SPFieldType.WorkflowEventType) &&
					(field.Type != SPFieldType.WorkflowStatus) &&
					!field.Hidden)
			{
				return true;
			}
			return false;			
		}
		/// <summary>
		/// Builds a node key that is unique for each call but still carries the field name. For
		/// example, "Status" gives "Status-" followed by a new GUID. An empty name, used for And
		/// and Or blocks, gives a key that starts with "-".
		/// </summary>
		protected string GetNodeKey(string fieldName)
		{
			if (fieldName == null)
				throw new ArgumentNullException("fieldName");
			return fieldName + "-" + Guid.NewGuid().ToString();
		}
		/// <summary>
		/// Recovers the field name from a key made by GetNodeKey. The GUID part holds hyphens of
		/// its own, so only the first piece is taken: "Status-3f2a-..." gives "Status". A field
		/// name containing '-' would come back truncated.
		/// </summary>
		protected string GetFieldName(FilterExpressionNode node)
		{
			if (node == null)
				throw new ArgumentNullException("node");
			string[] items = node.Key.Split('-');
			return items[0];
		}
		/// <summary>
		/// Storage hook for the CAML text. The place and key are ignored here, and subclasses
		/// override this together with SaveCamlString to keep the text elsewhere.
		/// </summary>
		protected virtual string LoadCamlString(string expressionPlace, string expressionKey)
		{
			return CamlSource;
		}
		/// <summary>
		/// A null or empty string, or CAML with no Where element, gives an empty collection.
		/// Flattening runs before folding, so that Or blocks nested inside Or blocks are merged
		/// first, and all their Eq children are seen together when IsAnyOf is detected.
		/// </summary>
		private FilterExpressionNodeCollection CamlStringToFilterExpressionNodes(string camlStr)
		{
			if (string.IsNullOrEmpty(camlStr))
				return new FilterExpressionNodeCollection();

			FilterExpressionNodeCollection nodes = new FilterExpressionNodeCollection();

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(camlStr);
			XmlNode whereNode = doc.SelectSingleNode("//Where");
			if (whereNode != null)
			{
				CamlLoadFilters(whereNode.ChildNodes, nodes);
				NormalizeFilterExpressionNodes(nodes);
				DenormalizeFilterExpressionNodes(nodes);
			}

			return nodes;
		}
		/// <summary>
		/// Load-side flattening. A node is replaced in place by its children when it has the same
		/// type as its parent, or when it is an And block at the root. This turns And(a, And(b, c))
		/// at the root into a, b, c.
		/// </summary>
		private void NormalizeFilterExpressionNodes(FilterExpressionNodeCollection nodes)
		{  
			// Normalize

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
					// After splicing, the inserted children may match the rule themselves, so the
					// scan restarts from the end. The loop's decrement makes the next index Count
					// - 1.
					i = nodes.Count;
				}
			}
			// Process child nodes
			for (int i = nodes.Count - 1; i >= 0; i--)
			{
				FilterExpressionNode node = nodes[i];
				if (node.HasChildNodes)
				{
					NormalizeFilterExpressionNodes(node.ChildNodes);
				}
			}
		}
		/// <summary>
		/// Load-side folding. An Or block whose children are all Eq elements on one Choice,
		/// MultiChoice, Lookup or User field becomes a single IsAnyOf element. For example,
		/// Or(Status Eq A, Status Eq B) becomes Status IsAnyOf ["A", "B"]. Any other Or block is
		/// left as it is.
		/// </summary>
		private void DenormalizeFilterExpressionNodes(FilterExpressionNodeCollection nodes)
		{  
			// Denormalize

			for (int i = nodes.Count - 1; i >= 0; i--)
			{
				FilterExpressionNode node = nodes[i];
				if (node.NodeType == FilterExpressionNodeType.OrBlock && node.HasChildNodes)
				{
					// Determine choice elements
					bool isChoices = true;
					List<string> choices = new List<string>();
					SPField spField = null;
					foreach (FilterExpressionNode childNode in node.ChildNodes)
					{
						// The field is looked up once, from the first child. A field not found in
						// the list, or one of another type, stops the check at once.
						if (spField == null)
						{
							string fieldName = GetFieldName(childNode);
							// Get field from list
							spField = FindSPField(fieldName);
							if (spField == null ||
								(spField.Type != SPFieldType.Choice && 
                                spField.Type != SPFieldType.MultiChoice &&
                                spField.Type != SPFieldType.Lookup &&
                                spField.Type != SPFieldType.User))
							{
								isChoices = false;
								break;
							}
						}
						// If node type is Element and FieldName is the same, then this node is from Choice_IsAnyOf
						if (childNode.NodeType == FilterExpressionNodeType.Element && childNode.Condition.Key == tagEq && spField.InternalName == GetFieldName(childNode))
						{
							// Values are collected in child order, and that order becomes the
							// order of the IsAnyOf array.
							choices.Add((string)childNode.Value);
						}
						else
						{
							isChoices = false;
							break;
						}
					}
					if (isChoices)
					{
						// Denormalize
						FilterExpressionNode resultNode = new FilterExpressionNode(
							GetNodeKey(spField.InternalName),
							spField.Title,
							FindElementCondition(spField.InternalName, conditionIsAnyOf),
							choices.ToArray()
						);
						nodes[i] = resultNode;
					}
				}
			}
			// Process child nodes
			foreach (FilterExpressionNode node in nodes)
			{
				if (node.HasChildNodes)
				{
					DenormalizeFilterExpressionNodes(node.ChildNodes);
				}
			}
		}
		/// <summary>
		/// Turns each XML child of a Where, And or Or element into one node. And and Or become
		/// blocks with recursive children, and every other element becomes a field condition. A
		/// DateRangesOverlap element throws and aborts the whole load.
		/// </summary>
		private void CamlLoadFilters(XmlNodeList xmlNodes, FilterExpressionNodeCollection nodes)
		{
			//<Eq>
			//	<FieldRef Name="EventDate" />
			//	<Value Type="DateTime">
			//		<Today />
			//	</Value>
			//</Eq>
			foreach (XmlNode xmlNode in xmlNodes)
			{
				FilterExpressionNode node = null;
				// Both lookups are relative child selections by element name, and are only used by
				// the element branch. Block elements rarely have such children.
				XmlNode fieldRefNode = xmlNode.SelectSingleNode(tagFieldRef);
				XmlNode valueNode = xmlNode.SelectSingleNode(tagValue);

				switch (xmlNode.Name)
				{
					case tagAnd: // And block
						node = new FilterExpressionNode(FilterExpressionNodeType.AndBlock, GetNodeKey(string.Empty));
						CamlLoadFilters(xmlNode.ChildNodes, node.ChildNodes);
						break;
					case tagOr: // Or block
						node = new FilterExpressionNode(FilterExpressionNodeType.OrBlock, GetNodeKey(string.Empty));
						CamlLoadFilters(xmlNode.ChildNodes, node.ChildNodes);
						break;
					case tagDateRangesOverlap:
						throw new NotImplementedException(tagDateRangesOverlap);
					default: // Element
						{
							#region Element

							// The condition key starts as the CAML element name, such as Eq or
							// Contains. The date and Boolean branches may replace it with one of
							// the special keys.
							string conditionKey;
							conditionKey = xmlNode.Name;
							// Each element other than And and Or is expected to carry a FieldRef
							// child with a Name attribute, which is the field's internal name.
							string fieldName = fieldRefNode.Attributes[attrName].Value;
							// The type is taken from the Value element's Type attribute, not from
							// the list field. A missing Value or Type, or a name that
							// Enum.IsDefined rejects (its string match is case-sensitive), leaves
							// Invalid, and the default branch then handles the element.
							SPFieldType spFieldType = SPFieldType.Invalid;
							object value = null;
							if (valueNode != null && valueNode.Attributes[attrType] != null)
							{
								string spFieldTypeStr = valueNode.Attributes[attrType].Value;
								// A multi-user value type is treated as User so that Enum.Parse
								// succeeds and the field gets the person conditions. Any other
								// type name not in SPFieldType leaves the type Invalid.
								if (string.Equals(spFieldTypeStr, "UserMulti", StringComparison.OrdinalIgnoreCase))
									spFieldTypeStr = "User";
								if (Enum.IsDefined(typeof(SPFieldType), spFieldTypeStr))
									spFieldType = (SPFieldType)Enum.Parse(typeof(SPFieldType), spFieldTypeStr);
							}
							// Get field from list
							SPField spField = FindSPField(fieldName);
							// Parsing condition
							switch (spFieldType)
							{
								#region SPFieldType.DateTime

								// An Eq element with a Today child and no OffsetDays gives the
								// Today key, and OffsetDays "-1" gives Yesterday. Any other offset
								// keeps Eq with a null value. Otherwise non-empty text is parsed
								// as an ISO 8601 date into a DateTime, and empty text leaves the
								// value null.
								case SPFieldType.DateTime:
									XmlNode dateTimeTodayNode = valueNode.SelectSingleNode(tagToday);
									if (conditionKey == tagEq && valueNode != null && dateTimeTodayNode != null)
									{
										if (dateTimeTodayNode.Attributes[attrOffsetDays] == null)
										{
											conditionKey = tagToday;
										}
										else if (dateTimeTodayNode.Attributes[attrOffsetDays].Value == "-1")
										{
											conditionKey = conditionYesterday;
										}
									}
									else if (valueNode != null && !string.IsNullOrEmpty(valueNode.InnerText))
									{
										value = SPUtility.CreateDateTimeFromISO8601DateTimeString(valueNode.InnerText);
									}
									break;

								#endregion

								#region SPFieldType.Boolean

								// For Eq, bool.TryParse accepts "true" or "TRUE". Failing that,
								// integer text counts as true when nonzero. So "1" and "2" give
								// IsTrue, while "0" or unparseable text give IsFalse. For other
								// keys the raw text is kept as the value.
								case SPFieldType.Boolean:
									if (conditionKey == tagEq && valueNode != null)
									{
										bool boolVal;
										if (!bool.TryParse(valueNode.InnerText, out boolVal))
										{
											int intVal;
											if (int.TryParse(valueNode.InnerText, out intVal))
											{
												boolVal = (intVal != 0);
											}
											else
											{
												boolVal = false;
											}
										}
										if (boolVal)
										{
											conditionKey = conditionIsTrue;
										}
										else
										{
											conditionKey = conditionIsFalse;
										}
									}
									else if (valueNode != null)
									{
										value = valueNode.InnerText;
									}
									break;

								#endregion

								#region SPFieldType.Number

								case SPFieldType.Number:
									{
										if (valueNode != null)
										{
											value = valueNode.InnerText;
										}
										SPFieldNumber spFieldNumber = spField as SPFieldNumber;
										// Percentage fields store fractions but are edited as
										// percentages, so the stored value is scaled up. For
										// example, 0.25 becomes 25. The invariant culture is tried
										// before the current one.
										if (value != null && spFieldNumber != null && spFieldNumber.ShowAsPercentage)
										{
											double percent;
											string valueText = value.ToString();
											if (double.TryParse(valueText, NumberStyles.Float, CultureInfo.InvariantCulture, out percent) ||
												double.TryParse(valueText, NumberStyles.Any, CultureInfo.CurrentCulture, out percent))
											{
												value = percent * 100.0;
											}
										}
										break;
									}

								#endregion

								#region Other SPFieldType

								// Other types keep the Value text as a string. Without a Value
								// element the value stays null, as it does for IsNull and
								// IsNotNull.
								default:
									if (valueNode != null)
									{
										value = valueNode.InnerText;
									}
									break;

								#endregion
							}
							// Get node
							string nodeKey = GetNodeKey(fieldName);
							ConditionElement conditionElement = FindElementCondition(fieldName, conditionKey);
							node = new FilterExpressionNode(nodeKey, spField.Title, conditionElement, value);
							#endregion
							break;
						}
				}

				if (node != null)
				{
					nodes.Add(node);
				}
			}
		}
		/// <summary>
		/// Returns the first condition whose key matches, from a freshly built list. Each call
		/// therefore repeats the field lookup and, for user or lookup fields, reloads their choice
		/// items.
		/// </summary>
		private ConditionElement FindElementCondition(string fieldName, string conditionKey)
		{
			foreach (ConditionElement condition in GetFieldConditions(fieldName))
			{
				if (condition.Key == conditionKey)
				{
					return condition;
				}
			}
			throw new ArgumentException("Cannot find ConditionElement for '" + fieldName + "' field.");
		}
		/// <summary>
		/// The node tree is written into the Where element of the source CAML. Everything outside
		/// Where in the source is kept. With no nodes and no source the result is empty. With nodes
		/// but no source, a bare Where document is created.
		/// </summary>
		private string FilterExpressionNodesToCamlString(string srcCamlStr, FilterExpressionNodeCollection nodes)
		{
			// Empty camlStr returns
			if (nodes.Count == 0 && string.IsNullOrEmpty(srcCamlStr))
				return string.Empty;

			XmlDocument doc = new XmlDocument();
			if (string.IsNullOrEmpty(srcCamlStr))
			{
				//No srcCamlStr then create new CamlStr
				doc.LoadXml("<Where></Where>");
			}
			else
			{
				doc.LoadXml(srcCamlStr);
			}
			XmlNode whereNode = doc.SelectSingleNode("//Where");
			// Old filters are removed before the new ones are written, so the result depends only
			// on the nodes passed in.
			whereNode.InnerXml = string.Empty;

			// IsAnyOf is expanded before regrouping, because expansion creates Or blocks that may
			// hold more than two children and then need splitting. Both steps change the caller's
			// collection in place.
			NormalizeFilterExpressionNodes(nodes, null);
			DenormalizeFilterExpressionNodes(nodes, null);
			FilterExpressionNodesToCamlNode(nodes, whereNode);

			return doc.InnerXml;
		}
		/// <summary>
		/// Save-side expansion. Each IsAnyOf element is replaced by an Or block holding one Eq
		/// element per selected value. For example, Status IsAnyOf ["A", "B"] becomes Or(Status Eq
		/// A, Status Eq B).
		/// </summary>
		private void NormalizeFilterExpressionNodes(FilterExpressionNodeCollection nodes, FilterExpressionNodeType? parentBlockType)
		{ 
			//Choice_IsAnyOf - OrBlock and more node 
			for (int i = 0; i < nodes.Count; i++)
			{
				FilterExpressionNode node = nodes[i];
				//Select node with choiceIsAnyOf. Replace element node to OrBlock of element nodes.
				if (node.NodeType == FilterExpressionNodeType.Element && node.Condition.Key == conditionIsAnyOf)
				{
					string fieldName = GetFieldName(node);
					FilterExpressionNode orNode =
						new FilterExpressionNode(FilterExpressionNodeType.OrBlock, GetNodeKey(string.Empty));
					// The value is enumerated as strings. The new nodes use the internal field
					// name as their name, since only the key and value matter when the XML is
					// written.
					foreach (string choice in (IEnumerable)node.Value)
					{
						orNode.ChildNodes.Add(
							new FilterExpressionNode(GetNodeKey(fieldName), fieldName, FindElementCondition(fieldName, tagEq), choice));
					}
					nodes[i] = orNode;
				}
			}
			// Process child nodes
			foreach (FilterExpressionNode node in nodes)
			{
				if (node.HasChildNodes)
				{
					NormalizeFilterExpressionNodes(node.ChildNodes, node.NodeType);
				}
			}
		}
		/// <summary>
		/// Save-side regrouping, because CAML And and Or take two operands. A nested block may keep
		/// at most two children, and the root at most one. Root [a, b, c] moves all three into a
		/// new And block. At that level, with a limit of two, a and b move into a further And
		/// block, giving And(And(a, b), c).
		/// </summary>
		private void DenormalizeFilterExpressionNodes(FilterExpressionNodeCollection nodes, FilterExpressionNodeType? parentBlockType)
		{ 
			//Except root block minimal childnodes count = 2
			int minChildNodesCount = parentBlockType.HasValue ? 2 : 1;
			if (nodes.Count > minChildNodesCount)
			{
				FilterExpressionNode newNode = new FilterExpressionNode((parentBlockType.HasValue) ? parentBlockType.Value : FilterExpressionNodeType.AndBlock,
					GetNodeKey(string.Empty));
				// Moves enough leading nodes into the new block so that the new block plus the
				// rest exactly reach the limit. With 3 nested children and a limit of 2, this is 3
				// - 2 + 1 = 2 nodes.
				int moveCount = nodes.Count - minChildNodesCount + 1;
				for (int i = 0; i < moveCount; i++)
				{
					FilterExpressionNode node = nodes[0];
					nodes.RemoveAt(0);
					newNode.ChildNodes.Add(node);
				}
				nodes.Insert(0, newNode);
			}

			// Process child nodes
			foreach (FilterExpressionNode node in nodes)
			{
				if (node.HasChildNodes)
				{
					DenormalizeFilterExpressionNodes(node.ChildNodes, node.NodeType);
				}
			}

			// Runs after the children are regrouped. Empty blocks are dropped and one-child blocks
			// are replaced by their child, so, for example, a one-value IsAnyOf becomes a single
			// Eq element.
			for (int i = nodes.Count - 1; i >= 0; i--)
			{
				FilterExpressionNode node = nodes[i];
				if (node.NodeType == FilterExpressionNodeType.AndBlock ||
					node.NodeType == FilterExpressionNodeType.OrBlock)
				{
					if (node.ChildNodes.Count == 0)
					{
						nodes.RemoveAt(i);
					}
					else if (node.ChildNodes.Count == 1)
					{
						nodes[i] = node.ChildNodes[0];
					}
				}
			}
		}
		/// <summary>
		/// Writes each node as an XML child of the given element, recursing into blocks. The
		/// special keys are mapped back to Eq elements, and every other key is used directly as the
		/// element name.
		/// </summary>
		private void FilterExpressionNodesToCamlNode(FilterExpressionNodeCollection nodes, XmlNode whereNode)
		{
			foreach (FilterExpressionNode node in nodes)
			{
				XmlElement elemNode = null;
				switch (node.NodeType)
				{
					case FilterExpressionNodeType.AndBlock: // And block
						elemNode = whereNode.OwnerDocument.CreateElement(tagAnd);
						FilterExpressionNodesToCamlNode(node.ChildNodes, elemNode);
						break;
					case FilterExpressionNodeType.OrBlock: // Or block
						elemNode = whereNode.OwnerDocument.CreateElement(tagOr);
						FilterExpressionNodesToCamlNode(node.ChildNodes, elemNode);
						break;
					case FilterExpressionNodeType.Element: // Element
						// Today and Yesterday get an empty Value element, which
						// CreateValueFilterNode types from the list field. A Today child is then
						// appended, with OffsetDays "-1" for Yesterday.
						if (node.Condition.Key == conditionToday)
						{
							//<Eq>
							//	<FieldRef Name="Created" />
							//	<Value Type="DateTime">
							//		<Today />
							//	</Value>
							//</Eq>
							elemNode = CreateValueFilterNode(whereNode.OwnerDocument, tagEq, GetFieldName(node), string.Empty);
							XmlElement nodeToday = whereNode.OwnerDocument.CreateElement(tagToday);
							elemNode.SelectSingleNode(tagValue).AppendChild(nodeToday);
						}
						else if (node.Condition.Key == conditionYesterday)
						{
							//<Eq>
							//	<FieldRef Name="Created" />
							//	<Value Type="DateTime">
							//		<Today OffsetDays="-1" />
							//	</Value>
							//</Eq>
							elemNode = CreateValueFilterNode(whereNode.OwnerDocument, tagEq, GetFieldName(node), string.Empty);
							XmlElement nodeToday = whereNode.OwnerDocument.CreateElement(tagToday);
							SetAttribute(nodeToday, attrOffsetDays, "-1");
							elemNode.SelectSingleNode(tagValue).AppendChild(nodeToday);
						}
						else if (node.Condition.Key == conditionIsTrue)
						{
							//<Eq>
							//    <FieldRef Name='SendEmptyNotif' /><Value Type='Boolean'>1</Value>
							//</Eq>
							elemNode = CreateValueFilterNode(whereNode.OwnerDocument, tagEq, GetFieldName(node), "1");
						}
						else if (node.Condition.Key == conditionIsFalse)
						{
							//<Eq><FieldRef Name='SendEmptyNotif' />
							//<Value Type='Boolean'>0</Value>
							//</Eq>
							elemNode = CreateValueFilterNode(whereNode.OwnerDocument, tagEq, GetFieldName(node), "0");
						}
						else if (node.Condition.Key == conditionIsAnyOf)
						{
							// IsAnyOf elements are expected to have been expanded by
							// NormalizeFilterExpressionNodes before writing, so reaching this
							// branch throws.
							throw new ArgumentException("Choice_IsAnyOf unpack in denormalization step");
						}
						else
						{
							// For IsNull and IsNotNull the node value is null, so the element gets
							// only a FieldRef and no Value child.
							elemNode = CreateValueFilterNode(whereNode.OwnerDocument, node.Condition.Key, GetFieldName(node), node.Value);
						}
						break;
				}
				if (elemNode != null)
				{
					whereNode.AppendChild(elemNode);
				}
			}
		}
		/// <summary>
		/// A null value produces no Value element. Any other value, the empty string included, gets
		/// a Value element whose Type, LookupId and IncludeTimeValue settings come from the list
		/// field rather than the node.
		/// </summary>
		private XmlElement CreateValueFilterNode(XmlDocument xmlDocument, string tagName, string fieldName, object value)
		{//Contruct and return <tagName><FieldRef Name='fieldName' /><Value Type='' [IncludeTimeValue='True'] >value</Value></nodeName>
			if (xmlDocument == null)
				throw new ArgumentNullException("xmlDocument");
			if (tagName == null)
				throw new ArgumentNullException("tagName");
			if (fieldName == null)
				throw new ArgumentNullException("fieldName");

			XmlElement elemNode = xmlDocument.CreateElement(tagName);
			XmlElement fieldNode = xmlDocument.CreateElement(tagFieldRef);
			SetAttribute(fieldNode, attrName, fieldName);
			elemNode.AppendChild(fieldNode);

			if (value != null)
			{
				XmlElement valueNode = xmlDocument.CreateElement(tagValue);

				// The field must exist in CurrentList, since its type and subclass decide the
				// attributes below.
				SPField spField = FindSPField(fieldName);

				SetAttribute(valueNode, attrType, spField.TypeAsString);
				// For Lookup and User fields, LookupId on the FieldRef makes CAML compare the item
				// ID. That matches the ID values offered for these fields by GetFieldConditions.
				if (spField.Type == SPFieldType.Lookup || spField.Type == SPFieldType.User)
					SetAttribute(fieldNode, attrLookupId, "True");

				SPFieldDateTime spFieldDatetime = spField as SPFieldDateTime;
				// Only fields that display date and time compare the time part. Date-only fields
				// compare the date alone.
				if (spFieldDatetime != null && spFieldDatetime.DisplayFormat == SPDateTimeFieldFormatType.DateTime)
					SetAttribute(valueNode, attrIncludeTimeValue, "True");

				SPFieldNumber spFieldNumber = spField as SPFieldNumber;
				// Reverses the load-side scaling: an edited 25 is stored as "0.25", written in
				// invariant culture. Parsing tries the current culture first here, while loading
				// tries the invariant culture first.
				if (spFieldNumber != null && value != null && spFieldNumber.ShowAsPercentage)
				{
					double percent;
					string valueText = value.ToString();
					if (double.TryParse(valueText, NumberStyles.Any, CultureInfo.CurrentCulture, out percent) ||
						double.TryParse(valueText, NumberStyles.Any, CultureInfo.InvariantCulture, out percent))
					{
						value = (percent / 100.0).ToString(CultureInfo.InvariantCulture);
					}
				}

				// DateTime values, such as those parsed at load time, are written as ISO 8601
				// text. Any other value uses its ToString output.
				if (value is DateTime)
				{
					valueNode.InnerText = SPUtility.CreateISO8601DateTimeFromSystemDateTime((DateTime)value);
				}
				else
				{
					valueNode.InnerText = value.ToString();
				}
				elemNode.AppendChild(valueNode);
			}
			return elemNode;
		}
		/// <summary>
		/// Returns the field of CurrentList whose internal name matches exactly with ordinal
		/// comparison, or null for a null or empty name or no match. It is virtual so a subclass
		/// can resolve fields another way.
		/// </summary>
		[System.CLSCompliant(false)]
		protected virtual SPField FindSPField(string internalName)
		{
			if (string.IsNullOrEmpty(internalName))
			{
				return null;
			}
			SPFieldCollection fields = CurrentList.Fields;
			for (int i = 0; i < fields.Count; i++)
			{
				// A field that throws while being read is skipped, so the search carries on with
				// the remaining fields.
				try
				{
					object item = fields[i];
					if (item is SPField)
					{
						SPField field = item as SPField;
						if (field.InternalName == internalName)
						{
							return field;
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
		/// Updates the attribute if it already exists on the element, otherwise creates and appends
		/// it. The attribute is returned either way.
		/// </summary>
		private static XmlAttribute SetAttribute(XmlElement node, string name, string value)
		{
			if (node == null)
				throw new ArgumentNullException("node");
			if (name == null)
				throw new ArgumentNullException("name");
			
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
		/// Counterpart of LoadCamlString: the result is kept in CamlSource, and the place and key
		/// are ignored.
		/// </summary>
		protected virtual void SaveCamlString(string expressionPlace, string expressionKey, string strCaml)
		{
			CamlSource = strCaml;
		}
		/// <summary>
		/// Builds the conditions from the list field's type. A field not found in the list falls
		/// back to the text conditions. Choice, user and lookup conditions carry selectable items,
		/// and date conditions carry an editor control type.
		/// </summary>
		private ConditionElementCollection GetFieldConditions(string fieldName)
		{
			SPField spField = FindSPField(fieldName);
			ConditionElementCollection conditions = new ConditionElementCollection();
			SPFieldType spFieldType = SPFieldType.Invalid;
			if (spField != null)
			{
				spFieldType = spField.Type;
			}
			switch (spFieldType)
			{
				case SPFieldType.DateTime:
					conditions.Add(new ConditionElement(ConditionElementType.Custom, tagEq, "Equals", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.Custom, tagNeq, "Does not equal", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.Custom, tagGeq, "Is greater than or equal to", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.Custom, tagGt, "Is greater than", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.Custom, tagLeq, "Is less than or equal to", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.Custom, tagLt, "Is less than", string.Empty));

					// The editor type depends on whether the field shows time, and is set only on
					// the six comparison conditions present at this point.
					if (((SPFieldDateTime)spField).DisplayFormat == SPDateTimeFieldFormatType.DateTime)
					{
						foreach (ConditionElement item in conditions)
						{
							item.CustomControlType = CreateAssemblyQualifiedName(typeof(DateTimeValueEditor));
						}
					}
					else
					{
						foreach (ConditionElement item in conditions)
						{
							item.CustomControlType = CreateAssemblyQualifiedName(typeof(DateValueEditor));
						}
					}
					// Today and Yesterday are inserted at the front, and IsNull and IsNotNull
					// appended, after the editor loop, so these four carry no editor control type.
					conditions.Insert(0, new ConditionElement(ConditionElementType.Custom, conditionToday, "Today", string.Empty));
					conditions.Insert(1, new ConditionElement(ConditionElementType.Custom, conditionYesterday, "Yesterday", string.Empty));

					conditions.Add(new ConditionElement(ConditionElementType.Custom, tagIsNull, "Is null", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.Custom, tagIsNotNull, "Is not null", string.Empty));
					break;
				case SPFieldType.Boolean:
					conditions.Add(new ConditionElement(ConditionElementType.Custom, conditionIsTrue, "Is true", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.Custom, conditionIsFalse, "Is false", string.Empty));

					conditions.Add(new ConditionElement(ConditionElementType.Custom, tagIsNull, "Is null", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.Custom, tagIsNotNull, "Is not null", string.Empty));
					break;
				case SPFieldType.Choice:
				case SPFieldType.MultiChoice:
					ConditionSelectItemCollection choices = new ConditionSelectItemCollection();
					// The cast works for both choice types, because SPFieldChoice derives from
					// SPFieldMultiChoice. Each choice text serves as both value and display text.
					foreach (string choice in ((SPFieldMultiChoice)spField).Choices)
					{
						choices.Add(new ConditionSelectItem(choice, choice, string.Empty));
					}
					conditions.Add(new ConditionElement(ConditionElementType.SingleSelect, tagEq, "Equals", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.SingleSelect, tagNeq, "Does not equal", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.MultiSelect, conditionIsAnyOf, "Is any of", string.Empty));
					// The items are set only on the three conditions added so far. The null checks
					// added after this loop get none.
					foreach (ConditionElement condition in conditions)
					{
						condition.Items = choices;
					}

					conditions.Add(new ConditionElement(ConditionElementType.Custom, tagIsNull, "Is null", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.Custom, tagIsNotNull, "Is not null", string.Empty));
					break;
				case SPFieldType.User:
					ConditionSelectItemCollection users = new ConditionSelectItemCollection();
					// Users come from the root web of the site in the current SharePoint context,
					// not from the list's own web. The user ID is the value and the name is the
					// display text.
					SPSite site = SPContext.Current.Site;
					foreach (SPUser user in site.RootWeb.AllUsers)
					{
						users.Add(new ConditionSelectItem(user.ID.ToString(), user.Name, string.Empty));
					}
					conditions.Add(new ConditionElement(ConditionElementType.SingleSelect, tagEq, "Equals", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.SingleSelect, tagNeq, "Does not equal", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.MultiSelect, conditionIsAnyOf, "Is any of", string.Empty));
					foreach (ConditionElement condition in conditions)
					{
						condition.Items = users;
					}

					conditions.Add(new ConditionElement(ConditionElementType.Custom, tagIsNull, "Is null", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.Custom, tagIsNotNull, "Is not null", string.Empty));
					break;
				case SPFieldType.Lookup:
					ConditionSelectItemCollection lookupValues = new ConditionSelectItemCollection();
					SPFieldLookup lookupField = spField as SPFieldLookup;
                    // The lookup's target list is found by the web ID and list GUID stored on the
                    // lookup field.
                    SPList list = ContextHelper.GetListsInCurrentSite(lookupField.LookupWebId)
                        [new Guid(lookupField.LookupList)];
                    if (list != null)
					{
						SPQuery q = new SPQuery();
						// The query carries no query text. Each item becomes a choice with its ID
						// as value and its lookup-column value as text, and a null value shows as
						// empty text.
						foreach (SPListItem item in list.GetItems(q))
						{
							object value = item[lookupField.LookupField];
							lookupValues.Add(new ConditionSelectItem(item.ID.ToString(),
                                value == null ? string.Empty : value.ToString(), ""));
						}
					}
					conditions.Add(new ConditionElement(ConditionElementType.SingleSelect, tagEq, "Equals", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.SingleSelect, tagNeq, "Does not equal", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.MultiSelect, conditionIsAnyOf, "Is any of", string.Empty));
					foreach (ConditionElement condition in conditions)
					{
						condition.Items = lookupValues;
					}

					conditions.Add(new ConditionElement(ConditionElementType.Custom, tagIsNull, "Is null", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.Custom, tagIsNotNull, "Is not null", string.Empty));
					break;
				default:
					conditions.Add(new ConditionElement(ConditionElementType.Text, tagEq, "Equals", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.Text, tagNeq, "Does not equal", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.Text, tagGeq, "Is greater than or equal to", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.Text, tagGt, "Is greater than", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.Text, tagLeq, "Is less than or equal to", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.Text, tagLt, "Is less than", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.Text, tagBeginsWith, "Begins with", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.Text, tagContains, "Contains", string.Empty));

					conditions.Add(new ConditionElement(ConditionElementType.Custom, tagIsNull, "Is null", string.Empty));
					conditions.Add(new ConditionElement(ConditionElementType.Custom, tagIsNotNull, "Is not null", string.Empty));
					break;
			}
			return conditions;
		}
		/// <summary>
		/// For generic types the full name is paired with the simple assembly name. For others, the
		/// type's ToString output is paired with the full assembly display name, giving a string
		/// such as "Ns.Type, Asm, Version=...".
		/// </summary>
		private static string CreateAssemblyQualifiedName(Type type)
		{
			if (type == null)
				throw new ArgumentNullException("type");
			string result;
			if (type.IsGenericType)
			{
				result = CreateAssemblyQualifiedName(type.FullName, type.Assembly.GetName().Name);
			}
			else
			{
				result = CreateAssemblyQualifiedName(type.ToString(), type.Assembly.GetName().FullName);
			}
			return result;
		}
		private static string CreateAssemblyQualifiedName(string typeFullName, string typeAssemblyName)
		{
			if (typeFullName == null)
				throw new ArgumentNullException("typeFullName");
			if (typeAssemblyName == null)
				throw new ArgumentNullException("typeAssemblyName");

			return typeFullName + ", " + typeAssemblyName;
		}

        // Public methods
        public override FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey)
		{
			// The list is resolved before the try block, so a bad place string throws before any
			// state is set. The CAML is then loaded and converted into nodes, and CurrentList is
			// cleared even if parsing throws.
			CurrentList = GetListByExpressionPlace(expressionPlace);
			try
			{
				string camlStr = LoadCamlString(expressionPlace, expressionKey);
				return CamlStringToFilterExpressionNodes(camlStr);
			}
			finally
			{
				CurrentList = null;
			}
		}
		public override void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters)
		{
			CurrentList = GetListByExpressionPlace(expressionPlace);
			try
			{
				// The existing CAML is loaded first, so that only its Where content is replaced
				// and the rest of the query carries over into the saved text.
				string camlStr = LoadCamlString(expressionPlace, expressionKey);
				string resultCamlStr = FilterExpressionNodesToCamlString(camlStr, filters);
				SaveCamlString(expressionPlace, expressionKey, resultCamlStr);
			}
			finally
			{
				CurrentList = null;
			}
		}
		public override FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent)
		{
			// Produces one childless node per visible field, keyed by internal name and named by
			// title. Fields that throw while being read are left out.
			CurrentList = GetListByExpressionPlace(expressionPlace);
			try
			{
				FilterExpressionNodeCollection nodes = new FilterExpressionNodeCollection();
				SPFieldCollection fields = CurrentList.Fields;
				for (int i = 0; i < fields.Count; i++)
				{
					try
					{
						object item = fields[i];
						if (item is SPField)
						{
							SPField field = item as SPField;
							if (ShowField(field))
							{
								nodes.Add(new FilterExpressionNode(GetNodeKey(field.InternalName), field.Title));
							}
						}
					}
					catch
					{
					}
				}
				// The nodes are returned ordered by their names, which are field titles.
				return nodes.SortByName();
			}
			finally
			{
				CurrentList = null;
			}
		}
		public override ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node)
		{
			CurrentList = GetListByExpressionPlace(expressionPlace);
			try
			{
				// The field name is recovered from the node key, so the node must have been
				// created with GetNodeKey.
				return GetFieldConditions(GetFieldName(node));
			}
			finally
			{
				CurrentList = null;
			}
		}
		public override MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node)
		{
			CurrentList = GetListByExpressionPlace(expressionPlace);
			try
			{
				// No methods are offered for any field, but the list is still resolved, so an
				// invalid place string throws here as well.
				MethodElementCollection methods = new MethodElementCollection();
				return methods;
			}
			finally
			{
				CurrentList = null;
			}
		}
	
	}
}
