/*
 * Converts between the Where clause of a CAML query and a tree of filter nodes that a filter
 * builder edits, for one SharePoint list named by an "expression place" string. Each public
 * override resolves that list into CurrentList, does its work, and clears CurrentList in a finally
 * block, so the helpers that look up fields work only inside one of those calls. Loading parses
 * the XML into nodes, flattens nested blocks of the same kind, and folds Or blocks of Eq tests on
 * one choice, lookup or user field into a single IsAnyOf node. Saving reverses this: it unpacks
 * IsAnyOf, regroups nodes into two-child And/Or blocks and rewrites the Where element of the
 * stored CAML. The CAML text lives in CamlSource unless a subclass overrides LoadCamlString and
 * SaveCamlString.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Prirador.SharePoint.FileCopyMove.Helpers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Globalization;
using System.Xml;

namespace Prirador.SharePoint.FilterExpression
{
	public class CamlFilterExpressionProvider : FilterExpressionProvider
	{
		/// <summary>
		/// Separator placed between the parts of an expression place string by
		/// CreateExpressionPlace and split on by GetListByExpressionPlace.
		/// </summary>
		const char decimalSeparatorChar = '#';
		const string conditionAnd = "And";
		const string conditionOr = "Or";
		const string conditionEq = "Eq";
		const string conditionNeq = "Neq";
		const string conditionGeq = "Geq";
		const string conditionGt = "Gt";
		const string conditionLeq = "Leq";
		const string conditionLt = "Lt";
		const string conditionDateRangesOverlap = "DateRangesOverlap";
		const string conditionBeginsWith = "BeginsWith";
		const string conditionContains = "Contains";
		const string conditionIsNotNull = "IsNotNull";
		const string conditionIsNull = "IsNull";
		/// <summary>
		/// Names of the CAML child elements and attributes that LoadCamlNode reads and
		/// CreateElement writes.
		/// </summary>
		const string bodyValue = "Value";
		const string bodyFieldRef = "FieldRef";
		const string bodyValueToday = "Today";
		const string bodyFieldRefName = "Name";
		const string bodyValueType = "Type";
		const string bodyFieldRefLookupIdAttribute = "LookupId";
		const string bodyValueIncludeTimeValueAttribute = "IncludeTimeValue";
		const string bodyValueOffsetDaysAttribute = "OffsetDays";
		/// <summary>
		/// IsTrue, IsFalse, Today, Yesterday and IsAnyOf are builder-only condition keys with no
		/// CAML element of their own; LoadCamlNode and FixChoicesFilters produce them from Eq
		/// elements, and NormalizeCustomFilter and AddFilters turn them back into Eq elements.
		/// </summary>
		const string conditionIsTrue = "IsTrue";
		const string conditionIsFalse = "IsFalse";
		const string conditionToday = "Today";
		const string conditionYesterday = "Yesterday";
		const string conditionIsAnyOf = "IsAnyOf";

		/// <summary>
		/// Holds the CAML text when the default LoadCamlString and SaveCamlString are used.
		/// </summary>
		string camlSource;
		public string CamlSource
		{
			get { return camlSource; }
			set { camlSource = value; }
		}

		/// <summary>
		/// The list whose fields every lookup resolves against; it is set only for the length of a
		/// public override call and is null otherwise.
		/// </summary>
		SPList currentList;
		protected SPList CurrentList
		{
			get { return currentList; }
			set { currentList = value; }
		}

		/// <summary>
		/// Joins the three parts with '#'. A null siteCollectionUrl formats as empty, so (null,
		/// "/sites/a", "Docs") gives "#/sites/a#Docs", which splits back into three parts with an
		/// empty first part. A '#' inside any part would shift the split.
		/// </summary>
		public static string CreateExpressionPlace(string siteCollectionUrl, string webUrl, string listName)
		{
			if (webUrl == null) throw new ArgumentNullException("webUrl");
			if (listName == null) throw new ArgumentNullException("listName");

			return String.Format("{0}{1}{2}{3}{4}", siteCollectionUrl, decimalSeparatorChar, webUrl, decimalSeparatorChar, listName);
		}
		/// <summary>
		/// Splits the place on '#' and opens the named list through WebHelper. Two parts are read
		/// as web URL and list name with an empty site collection; three parts add the site
		/// collection in front.
		/// </summary>
		public static SPList GetListByExpressionPlace(string expressionPlace)
		{
			if (expressionPlace == null) throw new ArgumentNullException("expressionPlace");

			string[] items = expressionPlace.Split(decimalSeparatorChar);

			if (items.Length < 2)
				throw new ArgumentOutOfRangeException("items");

			string webApp = String.Empty;
			string weburl = String.Empty;
			string listname = String.Empty;
			if (items.Length == 2)
			{
				weburl = items[0];
				listname = items[1];
			}

			if (items.Length == 3)
			{
				webApp = items[0];
				weburl = items[1];
				listname = items[2];
			}


			// The list is picked from the web's list collection by its name, the last part of the
			// place.
			return WebHelper.GetWebListsByUrl(webApp, weburl)[listname];
		}

		/// <summary>
		/// Decides which fields GetNewElements offers: it rejects the listed system and structural
		/// field types, hidden fields and five internal names, and accepts everything else.
		/// Subclasses can override it to widen or narrow the set.
		/// </summary>
		protected virtual bool ShowField(SPField field)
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
				field.Hidden == false &&
				field.InternalName.Equals("_CheckinComment") == false &&
				field.InternalName.Equals("FolderChildCount") == false &&
				field.InternalName.Equals("ItemChildCount") == false &&
				field.InternalName.Equals("ParentLeafName") == false &&
				field.InternalName.Equals("ParentVersionString") == false)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Builds a key that is unique on every call by appending "-" and a new GUID to the field's
		/// internal name; blocks pass an empty name, so their keys start with "-".
		/// </summary>
		protected string GetNodeKey(string fieldName)
		{
			if (fieldName == null) throw new ArgumentNullException("fieldName");
			return fieldName + "-" + System.Guid.NewGuid().ToString();
		}
		/// <summary>
		/// Recovers the field name as the text before the first '-', so "Status-&lt;guid&gt;" gives
		/// "Status" and a block key gives an empty string. A field name that itself holds a '-'
		/// comes back cut at that dash.
		/// </summary>
		protected string GetFieldName(FilterExpressionNode node)
		{
			if (node == null) throw new ArgumentNullException("node");
			return node.Key.Split('-')[0];
		}

		/// <summary>
		/// Default source of the CAML ignores both arguments and returns CamlSource.
		/// </summary>
		protected virtual string LoadCamlString(string expressionPlace, string expressionKey)
		{
			return CamlSource;
		}
		/// <summary>
		/// Null or empty input yields an empty collection; malformed XML makes LoadXml throw.
		/// </summary>
		private FilterExpressionNodeCollection ParseCamlString(string camlString)
		{
			if (string.IsNullOrEmpty(camlString))
				return new FilterExpressionNodeCollection();

			FilterExpressionNodeCollection resultFilters = new FilterExpressionNodeCollection();
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(camlString);
			// Takes the first Where element anywhere in the document; with none, the result stays
			// empty.
			XmlNode whereNode = xmlDocument.SelectSingleNode("//Where");
			if (whereNode != null)
			{
				LoadCamlNode(whereNode.ChildNodes, resultFilters);
				// Flattening runs before folding so that an Or block nested inside another Or is
				// merged first, letting FixChoicesFilters see all the Eq tests of that field in
				// one block.
				DenormalizeFilters(resultFilters);
				FixChoicesFilters(resultFilters);
			}

			return resultFilters;
		}
		/// <summary>
		/// Splices out blocks that repeat their parent's type, and And blocks at the top level,
		/// because the top-level list already means And. For example a Where holding And(A, And(B,
		/// C)) ends as the flat list A, B, C.
		/// </summary>
		private void DenormalizeFilters(FilterExpressionNodeCollection filters)
		{
			for (int i = filters.Count - 1; i >= 0; i--)
			{
				FilterExpressionNode node = filters[i];
				// && binds tighter than ||, so this reads as (same type as parent) or (top-level
				// And block).
				if (node.ParentNode != null && node.NodeType == node.ParentNode.NodeType ||
					node.ParentNode == null && node.NodeType == FilterExpressionNodeType.AndBlock)
				{
					filters.RemoveAt(i);

					for (int j = 0; j < node.ChildNodes.Count; j++)
					{
						filters.Insert(i + j, node.ChildNodes[j]);
					}
					// Setting i to Count restarts the scan from the end after the loop decrement,
					// so the children just spliced in are checked again.
					i = filters.Count;
				}
			}
			// Children are flattened only after this level is settled, by recursing into every
			// remaining block.
			for (int i = filters.Count - 1; i >= 0; i--)
			{
				FilterExpressionNode node = filters[i];
				if (node.HasChildNodes)
					DenormalizeFilters(node.ChildNodes);
			}
		}
		/// <summary>
		/// Replaces each Or block whose children are all Eq elements on one Choice, MultiChoice,
		/// Lookup or User field with one IsAnyOf node holding the compared values, then recurses
		/// into every block.
		/// </summary>
		private void FixChoicesFilters(FilterExpressionNodeCollection filters)
		{
			for (int i = filters.Count - 1; i >= 0; i--)
			{
				FilterExpressionNode node = filters[i];
				if (node.NodeType == FilterExpressionNodeType.OrBlock)
				{
					if (node.HasChildNodes)
					{
						bool isChoicesOrBlock = true;
						List<string> values = new List<string>();
						SPField field = null;
						foreach (FilterExpressionNode childNode in node.ChildNodes)
						{
							if (field == null)
							{
								// The first child fixes the field; a child that is itself a block
								// has an empty field name, FindSPField returns null for it, and
								// the Or block is left alone.
								string fieldName = GetFieldName(childNode);
								field = FindSPField(fieldName);
								if (field == null || !(field.Type == SPFieldType.Choice || field.Type == SPFieldType.MultiChoice || field.Type == SPFieldType.Lookup || field.Type == SPFieldType.User))
								{
									isChoicesOrBlock = false;
									break;
								}
							}

							// Every child must be an Eq element on that same field; one Neq, a
							// different field or a nested block cancels the fold.
							if ((childNode.NodeType == FilterExpressionNodeType.Element) && (childNode.Condition.Key == conditionEq) && (field.InternalName == GetFieldName(childNode)))
							{
								values.Add((string)childNode.Value);
							}
							else
							{
								isChoicesOrBlock = false;
								break;
							}
						}

						if (isChoicesOrBlock)
						{
							// The values are cast to string, so an Or of Eq tests on Status with
							// values A and B becomes a single Status IsAnyOf node with the array
							// ["A", "B"].
							FilterExpressionNode newNode = new FilterExpressionNode(GetNodeKey(field.InternalName), field.Title,
								GetConditionElement(field.InternalName, conditionIsAnyOf), values.ToArray());
							filters[i] = newNode;
						}
					}
				}
			}
			foreach (FilterExpressionNode node in filters)
			{
				if (node.HasChildNodes)
				{
					FixChoicesFilters(node.ChildNodes);
				}
			}
		}
		/// <summary>
		/// Turns each XML child into a filter node and adds it to the given collection: And and Or
		/// become block nodes filled by recursion, and every other element becomes a leaf whose
		/// condition key is the element name, possibly rewritten below.
		/// </summary>
		private void LoadCamlNode(XmlNodeList nodes, FilterExpressionNodeCollection nodeCollection)
		{
			foreach (XmlNode xmlNode in nodes)
			{
				FilterExpressionNode filterNode = null;
				// Looked up before the switch although only leaf elements use them.
				XmlNode fieldRefNode = xmlNode.SelectSingleNode(bodyFieldRef);
				XmlNode valueNode = xmlNode.SelectSingleNode(bodyValue);

				switch (xmlNode.Name)
				{
					case conditionAnd:
						filterNode = new FilterExpressionNode(FilterExpressionNodeType.AndBlock, GetNodeKey(String.Empty));
						LoadCamlNode(xmlNode.ChildNodes, filterNode.ChildNodes);
						break;
					case conditionOr:
						filterNode = new FilterExpressionNode(FilterExpressionNodeType.OrBlock, GetNodeKey(String.Empty));
						LoadCamlNode(xmlNode.ChildNodes, filterNode.ChildNodes);
						break;
					case conditionDateRangesOverlap:
						// Any DateRangesOverlap element makes the whole load fail.
						throw new NotImplementedException(conditionDateRangesOverlap);
					default:
						string condition = xmlNode.Name;
						// Each leaf must carry a FieldRef child with a Name attribute; otherwise
						// this line throws.
						string fieldName = fieldRefNode.Attributes[bodyFieldRefName].Value;

						SPFieldType valueType = SPFieldType.Invalid;
						object value = null;

						if (valueNode != null)
						{
							if (valueNode.Attributes[bodyValueType] != null)
							{
								string typeValue = valueNode.Attributes[bodyValueType].Value;
								// UserMulti is read as User so the value is handled like a single
								// user value.
								if (string.Equals(typeValue, "UserMulti", StringComparison.OrdinalIgnoreCase))
								{
									typeValue = "User";
								}
								// Another type name that SPFieldType lacks leaves the type Invalid.
								if (Enum.IsDefined(typeof(SPFieldType), typeValue))
								{
									valueType = (SPFieldType)Enum.Parse(typeof(SPFieldType), typeValue);
								}
							}
						}

						// The field must exist in CurrentList, because its Title is read when the
						// node is built; a missing field makes that read throw.
						SPField field = FindSPField(fieldName);

						switch (valueType)
						{
							// valueType is only set when a Value element exists, so valueNode is
							// not null on this path.
							case SPFieldType.DateTime:
								XmlNode valueTodayNode = valueNode.SelectSingleNode(bodyValueToday);
								// Eq with a Today child becomes the Today condition, or Yesterday
								// when OffsetDays is "-1"; any other offset keeps Eq with a null
								// value.
								if (condition == conditionEq && valueNode != null && valueTodayNode != null)
								{
									if (valueTodayNode.Attributes[bodyValueOffsetDaysAttribute] == null)
									{
										condition = conditionToday;
									}
									else
									{
										if (valueTodayNode.Attributes[bodyValueOffsetDaysAttribute].Value == "-1")
										{
											condition = conditionYesterday;
										}
									}
								}
								else if (valueNode != null)
								{
									if (!String.IsNullOrEmpty(valueNode.InnerText))
										value = SPUtility.CreateDateTimeFromISO8601DateTimeString(valueNode.InnerText);
								}
								break;
							case SPFieldType.Boolean:
								// Eq on a Boolean becomes IsTrue or IsFalse. "true" parses
								// directly, "1" or any other non-zero integer counts as true, and
								// unparsable text counts as false.
								if (condition == conditionEq && valueNode != null)
								{
									bool booleanValue;
									if (!Boolean.TryParse(valueNode.InnerText, out booleanValue))
									{
										int intValue;
										if (Int32.TryParse(valueNode.InnerText, out intValue))
										{
											booleanValue = intValue != 0;
										}
										else
										{
											booleanValue = false;
										}
									}

									if (booleanValue == true)
									{
										condition = conditionIsTrue;
									}
									else
									{
										condition = conditionIsFalse;
									}
								}
								else if (valueNode != null)
								{
									// Boolean comparisons other than Eq keep the raw text as the
									// value.
									value = valueNode.InnerText;
								}
								break;
							case SPFieldType.Number:
								// The value starts as the raw text; for a percentage field that
								// parses, it is replaced by a double.
								if (valueNode != null)
								{
									value = valueNode.InnerText;
								}

								SPFieldNumber numberField = field as SPFieldNumber;
								if (value != null)
								{
									if (numberField != null)
									{
										// Percentage fields store fractions, but the editor shows
										// percents, so the stored value is multiplied by 100, e.g.
										// 0.25 shows as 25. CreateElement divides by 100 on save.
										// The invariant culture is tried before the current one.
										if (numberField.ShowAsPercentage)
										{

											double valueDouble = 0d;
											string stringValue = value.ToString();
											if (double.TryParse(stringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out valueDouble) ||
												double.TryParse(stringValue, NumberStyles.Any, CultureInfo.CurrentCulture, out valueDouble))
											{

												value = valueDouble * 100;
											}
										}
									}
								}
								break;
							default:
								if (valueNode != null)
								{
									value = valueNode.InnerText;
								}
								break;
						}
						// GetConditionElement uses the field's actual type, not the Value Type
						// attribute, so an Eq with a Text value on a Boolean field throws, because
						// Boolean fields offer no Eq condition.
						string nodeKey = GetNodeKey(fieldName);
						ConditionElement condEl = GetConditionElement(fieldName, condition);
						filterNode = new FilterExpressionNode(nodeKey, field.Title, condEl, value);
						break;
				}

				if (filterNode != null)
				{
					nodeCollection.Add(filterNode);
				}
			}
		}
		/// <summary>
		/// Each call rebuilds the whole condition list through GetElementConditions, which for
		/// lookup and user fields reads every item or user, and then searches it by key. A key the
		/// field's type does not offer throws ArgumentException.
		/// </summary>
		private ConditionElement GetConditionElement(string fieldName, string condition)
		{
			ConditionElementCollection conds = GetElementConditions(fieldName);
			foreach (ConditionElement cond in conds)
			{
				if (cond.Key == condition)
				{
					return cond;
				}
			}
			throw new ArgumentException("Cannot find ConditionElement for '" + fieldName + "' field.");
		}
		/// <summary>
		/// Keeps everything in the original CAML outside Where, such as ordering, and replaces only
		/// the contents of Where. With no nodes and no original it returns an empty string; with no
		/// original it starts from an empty Where.
		/// </summary>
		private string CreateCamlString(string original, FilterExpressionNodeCollection nodes)
		{
			if (nodes.Count == 0 && String.IsNullOrEmpty(original))
				return String.Empty;

			XmlDocument xmlDocument = new XmlDocument();
			if (String.IsNullOrEmpty(original))
				xmlDocument.LoadXml("<Where></Where>");
			else
				xmlDocument.LoadXml(original);
			// When original is not empty it must contain a Where element, because whereNode is
			// used without a null check.
			XmlNode whereNode = xmlDocument.SelectSingleNode("//Where");

			// clear where element
			whereNode.InnerXml = string.Empty;

			// IsAnyOf nodes must be unpacked before regrouping, since unpacking creates Or blocks
			// that also need two-child grouping, and AddFilters throws on any IsAnyOf left. These
			// steps change the caller's node collection in place.
			NormalizeCustomFilter(nodes);
			ExpandCustomFilters(nodes);
			AddFilters(nodes, whereNode);

			return xmlDocument.InnerXml;
		}

		/// <summary>
		/// Replaces each IsAnyOf element with an Or block of Eq elements, one per value, then
		/// recurses into all blocks. For example Status IsAnyOf ["A", "B"] becomes Or(Status Eq A,
		/// Status Eq B).
		/// </summary>
		private void NormalizeCustomFilter(FilterExpressionNodeCollection groupFilterNode, FilterExpressionNodeType? nodeType = null)
		{
			for (int i = 0; i < groupFilterNode.Count; ++i)
			{
				FilterExpressionNode node = groupFilterNode[i];
				if (node.NodeType == FilterExpressionNodeType.Element && node.Condition.Key == conditionIsAnyOf)
				{
					string fieldName = GetFieldName(node);
					FilterExpressionNode orBlockNode = new FilterExpressionNode(FilterExpressionNodeType.OrBlock, GetNodeKey(string.Empty));
					// The node's value must be a sequence of strings; any other element type
					// throws on the cast.
					foreach (string item in (IEnumerable)node.Value)
					{
						orBlockNode.ChildNodes.Add(new FilterExpressionNode(GetNodeKey(fieldName), fieldName, GetConditionElement(fieldName, conditionEq), item));
					}
					groupFilterNode[i] = orBlockNode;
				}
			}

			foreach (FilterExpressionNode node in groupFilterNode)
			{
				if (node.HasChildNodes)
					NormalizeCustomFilter(node.ChildNodes, node.NodeType);
			}
		}
		/// <summary>
		/// Reshapes each level into the nesting CAML needs, where And and Or take exactly two
		/// children. The top level (no parent type) may hold one node; inside a block more than two
		/// nodes are regrouped.
		/// </summary>
		private void ExpandCustomFilters(FilterExpressionNodeCollection filters, FilterExpressionNodeType? parentNodeType = null)
		{
			// At the top level [A, B, C] exceeds 1, so all three move into one And block; inside
			// it, 3 exceeds 2, so A and B move into a nested And, giving And(And(A, B), C).
			int limit = (parentNodeType.HasValue) ? 2 : 1;
			if (filters.Count > limit)
			{
				FilterExpressionNode groupNode = new FilterExpressionNode(parentNodeType == null ? FilterExpressionNodeType.AndBlock : parentNodeType.Value, GetNodeKey(string.Empty));
				// i is the number of leading nodes moved into the new group, leaving the group
				// plus the last limit minus one nodes.
				for (int i = filters.Count - limit + 1, j = 0; j < i; ++j)
				{
					FilterExpressionNode node = filters[0];
					filters.RemoveAt(0);
					groupNode.ChildNodes.Add(node);
				}
				filters.Insert(0, groupNode);
			}

			foreach (FilterExpressionNode node in filters)
			{
				if (node.HasChildNodes)
					ExpandCustomFilters(node.ChildNodes, node.NodeType);
			}

			// After grouping, blocks with no children are dropped and blocks with one child are
			// replaced by that child, so an IsAnyOf with one value ends as a plain Eq element.
			for (int i = filters.Count - 1; i >= 0; --i)
			{
				FilterExpressionNode node = filters[i];
				if (node.NodeType == FilterExpressionNodeType.AndBlock || node.NodeType == FilterExpressionNodeType.OrBlock)
				{
					if (node.ChildNodes.Count == 0)
					{
						filters.RemoveAt(i);
					}
					else if (node.ChildNodes.Count == 1)
					{
						filters[i] = node.ChildNodes[0];
					}
				}
			}
		}
		/// <summary>
		/// Writes the node tree as CAML under parentNode: blocks become And or Or elements filled
		/// by recursion, and builder-only keys are translated into Eq elements.
		/// </summary>
		private void AddFilters(FilterExpressionNodeCollection nodeCollection, XmlNode parentNode)
		{
			foreach (FilterExpressionNode node in nodeCollection)
			{
				XmlElement element = null;
				switch (node.NodeType)
				{
					case FilterExpressionNodeType.AndBlock:
						element = parentNode.OwnerDocument.CreateElement(conditionAnd);
						AddFilters(node.ChildNodes, element);
						break;
					case FilterExpressionNodeType.OrBlock:
						element = parentNode.OwnerDocument.CreateElement(conditionOr);
						AddFilters(node.ChildNodes, element);
						break;
					case FilterExpressionNodeType.Element:
						if (node.Condition.Key == conditionToday)
						{
							// Today is written as Eq whose Value element holds an empty Today
							// child; the empty string value makes CreateElement create that Value
							// element.
							element = CreateElement(parentNode.OwnerDocument, conditionEq, GetFieldName(node), String.Empty);
							XmlElement todayElement = parentNode.OwnerDocument.CreateElement(bodyValueToday);
							element.SelectSingleNode(bodyValue).AppendChild(todayElement);
						}
						else
							if (node.Condition.Key == conditionYesterday)
							{
								element = CreateElement(parentNode.OwnerDocument, conditionEq, GetFieldName(node), String.Empty);
								XmlElement yesterdayElement = parentNode.OwnerDocument.CreateElement(bodyValueToday);
								// Yesterday is the same Today child with OffsetDays set to -1, the
								// form LoadCamlNode reads back as Yesterday.
								SetAttribute(yesterdayElement, bodyValueOffsetDaysAttribute, "-1");
								element.SelectSingleNode(bodyValue).AppendChild(yesterdayElement);
							}
							else
								if (node.Condition.Key == conditionIsTrue)
								{
									// Booleans are written as Eq with 1 or 0, which LoadCamlNode
									// parses back through its integer fallback.
									element = CreateElement(parentNode.OwnerDocument, conditionEq, GetFieldName(node), "1");
								}
								else
									if (node.Condition.Key == conditionIsFalse)
									{
										element = CreateElement(parentNode.OwnerDocument, conditionEq, GetFieldName(node), "0");
									}
									else
										if (node.Condition.Key == conditionIsAnyOf)
										{
											// NormalizeCustomFilter must already have replaced
											// every IsAnyOf node.
											throw new ArgumentException("Choice_IsAnyOf unpack in denormalization step");
										}
										else
										{
											// Any other condition key is used directly as the CAML
											// element name.
											element = CreateElement(parentNode.OwnerDocument, node.Condition.Key, GetFieldName(node), node.Value);
										}
						break;
				}
				if (element != null)
				{
					parentNode.AppendChild(element);
				}
			}
		}
		/// <summary>
		/// Builds one comparison element with a FieldRef and, when value is not null, a Value
		/// element typed from the field; a null value yields only the FieldRef.
		/// </summary>
		private XmlElement CreateElement(XmlDocument xmlDocument, string tagName, string fieldName, object value)
		{
			if (xmlDocument == null) throw new ArgumentNullException("xmlDocument");
			if (tagName == null) throw new ArgumentNullException("tagName");
			if (fieldName == null) throw new ArgumentNullException("fieldName");

			XmlElement element = xmlDocument.CreateElement(tagName);

			XmlElement fieldRefNode = xmlDocument.CreateElement(bodyFieldRef);
			SetAttribute(fieldRefNode, bodyFieldRefName, fieldName);
			element.AppendChild(fieldRefNode);

			if (value != null)
			{
				XmlElement valueNode = xmlDocument.CreateElement(bodyValue);
				SPField field = FindSPField(fieldName);

				// The field must exist here, since its type name becomes the Value Type attribute.
				SetAttribute(valueNode, bodyValueType, field.TypeAsString);
				if (field.Type == SPFieldType.Lookup || field.Type == SPFieldType.User)
				{
					// Lookup and user values are item or user IDs, as offered by
					// GetElementConditions, so LookupId makes CAML compare by ID instead of by
					// display text.
					SetAttribute(fieldRefNode, bodyFieldRefLookupIdAttribute, "True");
				}

				SPFieldDateTime dtField = field as SPFieldDateTime;
				if (dtField != null && dtField.DisplayFormat == SPDateTimeFieldFormatType.DateTime)
				{
					// Only fields shown with date and time ask CAML to compare the time part.
					SetAttribute(valueNode, bodyValueIncludeTimeValueAttribute, "True");
				}
				SPFieldNumber numberField = field as SPFieldNumber;
				if (numberField != null && value != null)
				{
					if (numberField.ShowAsPercentage)
					{

						double valueDouble = 0d;
						string stringValue = value.ToString();
						// Reverses the scaling done on load: 25 is saved as "0.25" in invariant
						// form. Here the current culture is tried before the invariant one.
						if (double.TryParse(stringValue, NumberStyles.Any, CultureInfo.CurrentCulture, out valueDouble) ||
							double.TryParse(stringValue, NumberStyles.Any, CultureInfo.InvariantCulture, out valueDouble))
						{

							value = (valueDouble / 100).ToString(CultureInfo.InvariantCulture);
						}
					}
				}

				// DateTime values are written as ISO 8601, the form LoadCamlNode parses back; all
				// other values are written with ToString.
				if (value is DateTime)
				{
					valueNode.InnerText = SPUtility.CreateISO8601DateTimeFromSystemDateTime((DateTime)value);
				}
				else
				{
					valueNode.InnerText = value.ToString();
				}

				element.AppendChild(valueNode);
			}
			return element;
		}
		/// <summary>
		/// Scans CurrentList's fields for an exact internal name match; an empty name or no match
		/// returns null.
		/// </summary>
		protected virtual SPField FindSPField(string internalName)
		{
			if (String.IsNullOrEmpty(internalName))
				return null;

			SPFieldCollection fields = CurrentList.Fields;
			for (int i = 0; i < fields.Count; i++)
			{
				// A field that throws while being read is skipped and the scan goes on.
				try
				{
					object obj = fields[i];
					if (obj is SPField)
					{
						SPField field = (SPField)(obj);
						if (field.InternalName == internalName)
							return field;
					}
				}
				catch
				{
					//Cann obtain field value.
				}
			}
			return null;
		}
		/// <summary>
		/// Sets the named attribute, reusing it when present so that it is never added twice.
		/// </summary>
		private static XmlAttribute SetAttribute(XmlElement node, string name, string value)
		{
			if (node == null) throw new ArgumentNullException("node");
			if (name == null) throw new ArgumentNullException("name");

			XmlAttribute nAttribute = null;
			if (node.HasAttribute(name))
			{
				nAttribute = node.GetAttributeNode(name);
			}
			else
			{
				nAttribute = node.OwnerDocument.CreateAttribute(name);
				nAttribute = node.Attributes.Append(nAttribute);
			}

			nAttribute.Value = value;
			return nAttribute;
		}

		/// <summary>
		/// Default store replaces CamlSource and ignores both place arguments.
		/// </summary>
		protected virtual void SaveCamlString(string expressionPlace, string expressionKey, string strCaml)
		{
			CamlSource = strCaml;
		}

		/// <summary>
		/// Builds the conditions the builder offers for a field, chosen by its type; an unknown
		/// field falls back to the text conditions of the default case.
		/// </summary>
		private ConditionElementCollection GetElementConditions(string fieldName)
		{
			SPField field = FindSPField(fieldName);
			ConditionElementCollection items = new ConditionElementCollection();
			SPFieldType fieldType = SPFieldType.Invalid;
			if (field != null)
				fieldType = field.Type;
			switch (fieldType)
			{
				case SPFieldType.DateTime:
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionEq, ResourceHelper.GetLocalizedString("Caml_builder_equals"), ""));
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionNeq, ResourceHelper.GetLocalizedString("Caml_builder_not_equals"), ""));
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionGeq, ResourceHelper.GetLocalizedString("Caml_builder_ge"), ""));
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionGt, ResourceHelper.GetLocalizedString("Caml_builder_gt"), ""));
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionLeq, ResourceHelper.GetLocalizedString("Caml_builder_le"), ""));
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionLt, ResourceHelper.GetLocalizedString("Caml_builder_lt"), ""));
					// The custom date control is assigned here, before Today, Yesterday and the
					// null tests are added, so those entries get no control: the friendly control
					// for date-and-time fields, the standard one for date-only fields.
					if ((field as SPFieldDateTime).DisplayFormat == SPDateTimeFieldFormatType.DateTime)
						foreach (ConditionElement item in items)
							item.CustomControlType = GetAssemblyQualifiedName(typeof(FriendlyDateControl));
					else
						foreach (ConditionElement item in items)
							item.CustomControlType = GetAssemblyQualifiedName(typeof(StandardDateControl));
					// Inserted at the front so Today and Yesterday are listed before the
					// comparison operators.
					items.Insert(0, new ConditionElement(ConditionElementType.Custom, conditionToday, ResourceHelper.GetLocalizedString("Caml_builder_today"), ""));
					items.Insert(1, new ConditionElement(ConditionElementType.Custom, conditionYesterday, ResourceHelper.GetLocalizedString("Caml_builder_yesterday"), ""));
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionIsNull, ResourceHelper.GetLocalizedString("Caml_builder_null"), ""));
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionIsNotNull, ResourceHelper.GetLocalizedString("Caml_builder_not_null"), ""));
					break;
				case SPFieldType.Boolean:
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionIsTrue, ResourceHelper.GetLocalizedString("Caml_builder_true"), ""));
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionIsFalse, ResourceHelper.GetLocalizedString("Caml_builder_false"), ""));
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionIsNull, ResourceHelper.GetLocalizedString("Caml_builder_null"), ""));
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionIsNotNull, ResourceHelper.GetLocalizedString("Caml_builder_not_null"), ""));
					break;
				case SPFieldType.Choice:
				case SPFieldType.MultiChoice:
					ConditionSelectItemCollection choices_items = new ConditionSelectItemCollection();
					// Equals, not equals and any-of share the field's choices, with each choice
					// used as both value and text; the null tests are added after the assignment
					// and get no items.
					foreach (string choice in (field as SPFieldMultiChoice).Choices)
					{
						choices_items.Add(new ConditionSelectItem(choice, choice, ""));
					}
					items.Add(new ConditionElement(ConditionElementType.SingleSelect, conditionEq, ResourceHelper.GetLocalizedString("Caml_builder_equals"), ""));
					items.Add(new ConditionElement(ConditionElementType.SingleSelect, conditionNeq, ResourceHelper.GetLocalizedString("Caml_builder_not_equals"), ""));
					items.Add(new ConditionElement(ConditionElementType.MultiSelect, conditionIsAnyOf, ResourceHelper.GetLocalizedString("Caml_builder_any"), ""));
					foreach (ConditionElement item in items)
						item.Items = choices_items;
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionIsNull, ResourceHelper.GetLocalizedString("Caml_builder_null"), ""));
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionIsNotNull, ResourceHelper.GetLocalizedString("Caml_builder_not_null"), ""));
					break;
				case SPFieldType.User:
					ConditionSelectItemCollection users_items = new ConditionSelectItemCollection();
					// User options come from all users of the current request's root web, with the
					// user ID as value, so this branch needs a current SharePoint request context.
					foreach (SPUser user in SPContext.Current.Site.RootWeb.AllUsers)
					{
						users_items.Add(new ConditionSelectItem(user.ID.ToString(), user.Name, ""));
					}
					items.Add(new ConditionElement(ConditionElementType.SingleSelect, conditionEq, ResourceHelper.GetLocalizedString("Caml_builder_equals"), ""));
					items.Add(new ConditionElement(ConditionElementType.SingleSelect, conditionNeq, ResourceHelper.GetLocalizedString("Caml_builder_not_equals"), ""));
					items.Add(new ConditionElement(ConditionElementType.MultiSelect, conditionIsAnyOf, ResourceHelper.GetLocalizedString("Caml_builder_any"), ""));
					foreach (ConditionElement item in items)
						item.Items = users_items;
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionIsNull, ResourceHelper.GetLocalizedString("Caml_builder_null"), ""));
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionIsNotNull, ResourceHelper.GetLocalizedString("Caml_builder_not_null"), ""));
					break;
				case SPFieldType.Lookup:
					ConditionSelectItemCollection list_items = new ConditionSelectItemCollection();
					SPFieldLookup f = field as SPFieldLookup;
					// Lookup options are every item of the target list, with the item ID as value
					// and the looked-up field's text as label; a null field value shows as empty.
					SPList lookupList = WebHelper.GetWebListsById(f.LookupWebId)[new Guid(f.LookupList)];
					if (lookupList != null)
					{
						SPQuery query = new SPQuery();
						foreach (SPListItem item in lookupList.GetItems(query))
						{
							object value = item[f.LookupField];
							list_items.Add(new ConditionSelectItem(item.ID.ToString(), value == null ? string.Empty : value.ToString(), string.Empty));
						}
					}
					items.Add(new ConditionElement(ConditionElementType.SingleSelect, conditionEq, ResourceHelper.GetLocalizedString("Caml_builder_equals"), ""));
					items.Add(new ConditionElement(ConditionElementType.SingleSelect, conditionNeq, ResourceHelper.GetLocalizedString("Caml_builder_not_equals"), ""));
					items.Add(new ConditionElement(ConditionElementType.MultiSelect, conditionIsAnyOf, ResourceHelper.GetLocalizedString("Caml_builder_any"), ""));
					foreach (ConditionElement item in items)
						item.Items = list_items;
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionIsNull, ResourceHelper.GetLocalizedString("Caml_builder_null"), ""));
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionIsNotNull, ResourceHelper.GetLocalizedString("Caml_builder_not_null"), ""));
					break;
				default:
					items.Add(new ConditionElement(ConditionElementType.Text, conditionEq, ResourceHelper.GetLocalizedString("Caml_builder_equals"), ""));
					items.Add(new ConditionElement(ConditionElementType.Text, conditionNeq, ResourceHelper.GetLocalizedString("Caml_builder_not_equals"), ""));
					items.Add(new ConditionElement(ConditionElementType.Text, conditionGeq, ResourceHelper.GetLocalizedString("Caml_builder_ge"), ""));
					items.Add(new ConditionElement(ConditionElementType.Text, conditionGt, ResourceHelper.GetLocalizedString("Caml_builder_gt"), ""));
					items.Add(new ConditionElement(ConditionElementType.Text, conditionLeq, ResourceHelper.GetLocalizedString("Caml_builder_le"), ""));
					items.Add(new ConditionElement(ConditionElementType.Text, conditionLt, ResourceHelper.GetLocalizedString("Caml_builder_lt"), ""));
					items.Add(new ConditionElement(ConditionElementType.Text, conditionBeginsWith, ResourceHelper.GetLocalizedString("Caml_builder_begins"), ""));
					items.Add(new ConditionElement(ConditionElementType.Text, conditionContains, ResourceHelper.GetLocalizedString("Caml_builder_contains"), ""));
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionIsNull, ResourceHelper.GetLocalizedString("Caml_builder_null"), ""));
					items.Add(new ConditionElement(ConditionElementType.Custom, conditionIsNotNull, ResourceHelper.GetLocalizedString("Caml_builder_not_null"), ""));
					break;
			}
			return items;
		}
		/// <summary>
		/// Builds the type name string stored in CustomControlType: generic types use FullName with
		/// the assembly's short name, other types use ToString with the full assembly display name.
		/// </summary>
		private static string GetAssemblyQualifiedName(Type type)
		{
			if (type == null) throw new ArgumentNullException("type");
			if (type.IsGenericType)
			{
				return GetAssemblyQualifiedName(type.FullName, type.Assembly.GetName().Name);
			}
			else
			{
				return GetAssemblyQualifiedName(type.ToString(), type.Assembly.GetName().FullName);
			}
		}
		private static string GetAssemblyQualifiedName(string typeFullName, string typeAssemblyName)
		{
			if (typeFullName == null) throw new ArgumentNullException("typeFullName");
			if (typeAssemblyName == null) throw new ArgumentNullException("typeAssemblyName");
			return (typeFullName + ", " + typeAssemblyName);
		}

		/// <summary>
		/// The list is resolved before the try, so a failure there leaves CurrentList unchanged;
		/// after that it is always cleared.
		/// </summary>
		public override FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey)
		{
			CurrentList = GetListByExpressionPlace(expressionPlace);

			try
			{
				string camlString = LoadCamlString(expressionPlace, expressionKey);
				return ParseCamlString(camlString);
			}
			finally
			{
				CurrentList = null;
			}
		}
		/// <summary>
		/// The stored CAML is read first so that parts outside Where survive the rewrite.
		/// </summary>
		public override void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters)
		{
			CurrentList = GetListByExpressionPlace(expressionPlace);

			try
			{
				string newCamlString = CreateCamlString(LoadCamlString(expressionPlace, expressionKey), filters);
				SaveCamlString(expressionPlace, expressionKey, newCamlString);
			}
			finally
			{
				CurrentList = null;
			}
		}
		/// <summary>
		/// Offers one blank node per field that ShowField accepts, keyed by its internal name plus
		/// a GUID and titled with its display name; fields that throw while being read are skipped.
		/// </summary>
		public override FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent)
		{
			CurrentList = GetListByExpressionPlace(expressionPlace);

			try
			{
				FilterExpressionNodeCollection newElements = new FilterExpressionNodeCollection();
				SPFieldCollection fields = CurrentList.Fields;

				for (int i = 0; i < fields.Count; i++)
				{
					try
					{
						object obj = fields[i];
						if (obj is SPField)
						{
							SPField field = (SPField)(obj);
							if (ShowField(field))
							{
								newElements.Add(new FilterExpressionNode(GetNodeKey(field.InternalName), field.Title));
							}
						}
					}
					catch
					{
						//Cann obtain field value.
					}
				}
				// The result is ordered by SortByName rather than by field order in the list.
				return newElements.SortByName();
			}
			finally
			{
				CurrentList = null;
			}
		}
		/// <summary>
		/// Resolves the list so the private overload can look up the field named in the node's key.
		/// </summary>
		public override ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node)
		{
			CurrentList = GetListByExpressionPlace(expressionPlace);

			try
			{
				return GetElementConditions(GetFieldName(node));
			}
			finally
			{
				CurrentList = null;
			}
		}
		/// <summary>
		/// Always returns an empty collection; the list is resolved and cleared as in the other
		/// overrides.
		/// </summary>
		public override MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node)
		{
			CurrentList = GetListByExpressionPlace(expressionPlace);

			try
			{
				return new MethodElementCollection();
			}
			finally
			{
				CurrentList = null;
			}
		}
	}
}
