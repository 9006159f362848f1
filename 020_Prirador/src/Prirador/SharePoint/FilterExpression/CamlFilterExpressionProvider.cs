namespace Prirador.SharePoint.FilterExpression
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Globalization;
	using System.Xml;

	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Utilities;


	#region CamlFilterExpressionProvider

	/// <summary>
	/// Provider by caml storing
	/// </summary>
	public class CamlFilterExpressionProvider : FilterExpressionProvider
	{
		/// <summary>
		/// Splitter caml
		/// </summary>
		private const char CAMLSPLITTER = '#';

		/// <summary>
		/// AND condition
		/// </summary>
		private const string AndCondition = "And";

		/// <summary>
		/// OR condition
		/// </summary>
		private const string OrCondition = "Or";

		/// <summary>
		/// EQUALS condition
		/// </summary>
		private const string EqCondition = "Eq";

		/// <summary>
		/// NOT EQUALS condition
		/// </summary>
		private const string NeqCondition = "Neq";

		/// <summary>
		/// GREATER OR EQUALS condition
		/// </summary>
		private const string GeqCondition = "Geq";

		/// <summary>
		/// GREATER condition
		/// </summary>
		private const string GtCondition = "Gt";

		/// <summary>
		/// LESSER OR EQUALS condition
		/// </summary>
		private const string LeqCondition = "Leq";

		/// <summary>
		/// LESSER condition
		/// </summary>
		private const string LtCondition = "Lt";

		/// <summary>
		/// DATE RANGE condition
		/// </summary>
		private const string DateRangesOverlapCondition = "DateRangesOverlap";

		/// <summary>
		/// BEGINS WITH condition
		/// </summary>
		private const string BeginsWithCondition = "BeginsWith";

		/// <summary>
		/// Contains condition
		/// </summary>
		private const string ContainsCondition = "Contains";

		/// <summary>
		/// NOT NULL condition
		/// </summary>
		private const string NotNullCondition = "IsNotNull";

		/// <summary>
		/// NULL condition
		/// </summary>
		private const string NullCondition = "IsNull";

		/// <summary>
		/// VALUE tag
		/// </summary>
		private const string Value = "Value";

		/// <summary>
		/// FIELD REF condition
		/// </summary>
		private const string FieldRef = "FieldRef";

		/// <summary>
		/// TODAY caml
		/// </summary>
		private const string Today = "Today";

		/// <summary>
		/// Name key
		/// </summary>
		private const string Name = "Name";

		/// <summary>
		/// Type key
		/// </summary>
		private const string Type = "Type";

		/// <summary>
		/// LookupId key
		/// </summary>
		private const string LookupId = "LookupId";

		/// <summary>
		/// Key
		/// </summary>
		private const string IncludeTimeValue = "IncludeTimeValue";

		/// <summary>
		/// Key
		/// </summary>
		private const string OffsetDays = "OffsetDays";

		/// <summary>
		/// Key
		/// </summary>
		private const string IsTrue = "IsTrue";

		/// <summary>
		/// Key
		/// </summary>
		private const string IsFalse = "IsFalse";

		/// <summary>
		/// Key
		/// </summary>
		private const string TodayKey = "Today";

		/// <summary>
		/// Key
		/// </summary>
		private const string YesterdayKey = "Yesterday";

		/// <summary>
		/// Is any of
		/// </summary>
		private const string IsAnyOf = "IsAnyOf";

		/// <summary>
		/// Caml source
		/// </summary>
		private string camlSource;

		/// <summary>
		/// Gets or sets the caml expression source
		/// </summary>
		/// <value>The filter source.</value>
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
		/// Gets or sets the cur list.
		/// </summary>
		/// <value>The cur list.</value>
		[CLSCompliant(false)]
		protected SPList CurrentList { get; set; }

		#region Public methods

		/// <summary>
		/// Creates the expression place.
		/// </summary>
		/// <param name="siteCollectionUrl">The site collection URL.</param>
		/// <param name="webUrl">The web URL.</param>
		/// <param name="listName">Name of the list.</param>
		/// <returns>Expression place</returns>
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

			// A null site collection URL formats as empty, giving "#web#list", which splits into
			// three parts with an empty first part.
			return string.Format("{0}{1}{2}{3}{4}", siteCollectionUrl, CAMLSPLITTER, webUrl, CAMLSPLITTER, listName);
		}

		/// <summary>
		/// The two-part form ("web" and "list") that 032's copy offered and its callers use.
		/// </summary>
		public static string CreateExpressionPlace(string webUrl, string listName)
		{
			return CreateExpressionPlace(null, webUrl, listName);
		}

		/// <summary>
		/// Gets the list by expression place.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <returns>SPList</returns>
		[CLSCompliant(false)]
		public static SPList GetListByExpressionPlace(string expressionPlace)
		{
			if (expressionPlace == null)
			{
				throw new ArgumentNullException("expressionPlace");
			}

			// The place is "web#list" or "site#web#list". With any other number of parts, all
			// three names stay empty.
			string[] items = expressionPlace.Split(CAMLSPLITTER);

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

			// An empty web or list gives no list; a web may be named by its id (032 keeps the id).
			if (string.IsNullOrEmpty(webUrl) || string.IsNullOrEmpty(listName))
			{
				return null;
			}

			Guid webId;
			return (Guid.TryParse(webUrl, out webId) ? SPContext.Current.Site.OpenWeb(webId) : new SPSite(webUrl).OpenWeb()).Lists[listName];
		}

		/// <summary>
		/// Shows the field.
		/// </summary>
		/// <param name="field">The field.</param>
		/// <returns>if true - show</returns>
		[CLSCompliant(false)]
		protected virtual bool ShowField(SPField field)
		{
			// Excluded are system, computed and hidden types, fields not shown on the edit form,
			// and a few internal columns.
			if (field.Type == SPFieldType.AllDayEvent
				|| field.Type == SPFieldType.Attachments
				|| field.Type == SPFieldType.ContentTypeId
				|| field.Type == SPFieldType.Computed
				|| field.Type == SPFieldType.CrossProjectLink
				|| field.Type == SPFieldType.Error
				|| field.Type == SPFieldType.GridChoice
				|| field.Type == SPFieldType.ModStat
				|| field.Type == SPFieldType.PageSeparator
				|| field.Type == SPFieldType.Recurrence
				|| field.Type == SPFieldType.ThreadIndex
				|| field.Type == SPFieldType.Threading
				|| field.Type == SPFieldType.WorkflowEventType
				|| field.Type == SPFieldType.WorkflowStatus
				|| field.Hidden == true
				|| field.ShowInEditForm == false
				|| field.InternalName.Equals("_CheckinComment")
				|| field.InternalName.Equals("FolderChildCount")
				|| field.InternalName.Equals("ItemChildCount")
				|| field.InternalName.Equals("ParentLeafName")
				|| field.InternalName.Equals("ParentVersionString"))
			{
				return false;
			}

			// Taxonomy fields
			if (field.Type == SPFieldType.Invalid)
			{
				switch (field.TypeAsString)
				{
					case "TaxonomyFieldType":
					case "TaxonomyFieldTypeMulti":
						{
							return true;
						}
				}

				return false;
			}

			return true;
		}

		/// <summary>
		/// Gets a node key.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <returns>Node key</returns>
		protected string GetNodeKey(string fieldName)
		{
			if (fieldName == null)
			{
				throw new ArgumentNullException("fieldName");
			}

			// Keys have the form "fieldName-guid", for example "Status-3f2a…". Blocks pass an
			// empty name, so their keys start with "-".
			return fieldName + "-" + Guid.NewGuid().ToString();
		}

		/// <summary>
		/// Gets a fieldname of the specified node.
		/// </summary>
		/// <param name="node">Node.</param>
		/// <returns>Fieldname</returns>
		protected string GetFieldName(FilterExpressionNode node)
		{
			if (node == null)
			{
				throw new ArgumentNullException("node");
			}

			// Only the text before the first hyphen is returned, so "Status-3f2a…" gives "Status"
			// and a block key gives an empty string. A field name that contains '-' is cut at that
			// hyphen.
			return node.Key.Split(new char[]
			{
				'-'
			})[0];
		}

		/// <summary>
		/// Loads the caml string.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="expressionKey">The expression key.</param>
		/// <returns>Caml</returns>
		protected virtual string LoadCamlString(string expressionPlace, string expressionKey)
		{
			return this.CamlSource;
		}

		/// <summary>
		/// Loads the expression from caml.
		/// </summary>
		/// <param name="camlSource">The caml source.</param>
		/// <returns>Filters</returns>
		private FilterExpressionNodeCollection LoadExpressionFromCaml(string camlSource)
		{
			if (string.IsNullOrEmpty(camlSource))
			{
				return new FilterExpressionNodeCollection();
			}

			FilterExpressionNodeCollection filters = new FilterExpressionNodeCollection();
			XmlDocument xmlDocument = new XmlDocument();
			// Without a resolver, no external DTDs or entities are fetched while the stored CAML
			// is parsed.
			xmlDocument.XmlResolver = null;
			xmlDocument.LoadXml(camlSource);
			// The Where element is found at any depth, so a full query or a bare Where fragment
			// both work.
			XmlNode whereNode = xmlDocument.SelectSingleNode("//Where");
			if (whereNode != null)
			{
				// The order matters: read the tree, then flatten the conjunctions, then pack "any
				// of". Packing only recognises an Or block whose children are all plain elements,
				// so nested Or blocks must be merged first.
				this.ReadChildNodes(whereNode.ChildNodes, filters);
				this.DenormalizeConjuctions(filters);
				this.PackChoiceIsAnyOf(filters);
			}

			return filters;
		}

		/// <summary>
		/// Normalizes the logical nodes.
		/// </summary>
		/// <param name="parentNodes">The parent nodes.</param>
		private void DenormalizeConjuctions(FilterExpressionNodeCollection parentNodes)
		{
			// A node whose type matches its parent's type is spliced into the parent, and so is a
			// top-level And block, since the root collection is treated as an implicit And. For
			// example, And(a, And(b, c)) becomes a, b, c at the root.
			for (int index = parentNodes.Count - 1; index >= 0; index--)
			{
				FilterExpressionNode node = parentNodes[index];
				if ((node.ParentNode != null && node.NodeType == node.ParentNode.NodeType)
					|| (node.ParentNode == null && node.NodeType == FilterExpressionNodeType.AndBlock))
				{
					parentNodes.RemoveAt(index);
					for (int offset = 0; offset < node.ChildNodes.Count; offset++)
					{
						parentNodes.Insert(index + offset, node.ChildNodes[offset]);
					}

					// Restarts the scan from the end, because the spliced-in children may
					// themselves need flattening.
					index = parentNodes.Count;
				}
			}

			// Recurses only after this level has stopped changing.
			for (int index = parentNodes.Count - 1; index >= 0; index--)
			{
				FilterExpressionNode node = parentNodes[index];
				if (node.HasChildNodes)
				{
					this.DenormalizeConjuctions(node.ChildNodes);
				}
			}
		}

		/// <summary>
		/// Packs "Is any of" filter to single node from caml.
		/// </summary>
		/// <param name="parentNodes">Nodes.</param>
		private void PackChoiceIsAnyOf(FilterExpressionNodeCollection parentNodes)
		{
			// An Or block is packed when every child is an element on the same Choice,
			// MultiChoice, User or Lookup field. Or(Eq Status "A", Eq Status "B") becomes Status
			// IsAnyOf ["A", "B"]. The loop runs backwards so that replacing a node does not shift
			// the indexes still to be visited.
			for (int index = parentNodes.Count - 1; index >= 0; index--)
			{
				FilterExpressionNode node = parentNodes[index];

				switch (node.NodeType)
				{
					case FilterExpressionNodeType.OrBlock:
						if (!node.HasChildNodes)
						{
							break;
						}

						bool isValid = true;

						List<string> fieldValues = new List<string>();
						SPField field = null;
						foreach (FilterExpressionNode childNode in node.ChildNodes)
						{
							// The field is taken from the first child, and every later child must
							// name the same internal name.
							if (field == null)
							{
								string fieldName = this.GetFieldName(childNode);
								field = this.FindSPField(fieldName);

								if (field == null ||
									field.Type != SPFieldType.Choice && 
									field.Type != SPFieldType.MultiChoice &&
									field.Type != SPFieldType.User && 
									field.Type != SPFieldType.Lookup)
								{
									isValid = false;
									break;
								}
							}

							if (childNode.NodeType == FilterExpressionNodeType.Element &&
								childNode.Condition.Key == EqCondition &&
								field.InternalName == this.GetFieldName(childNode))
							{
								// Values are collected as strings, which is how ReadChildNodes
								// stores them for these field types.
								fieldValues.Add((string)childNode.Value);
							}
							else
							{
								isValid = false;
								break;
							}
						}

						if (isValid)
						{
							FilterExpressionNode node1 = new FilterExpressionNode(
								this.GetNodeKey(field.InternalName),
								field.Title,
								this.GetCondition(field.InternalName, IsAnyOf),
								fieldValues.ToArray());

							// The packed node has no children, so the recursion below does not
							// descend into it.
							parentNodes[index] = node1;
						}

						break;

					default:
						break;
				}
			}

			foreach (FilterExpressionNode node in parentNodes)
			{
				if (node.HasChildNodes)
				{
					this.PackChoiceIsAnyOf(node.ChildNodes);
				}
			}
		}

		/// <summary>
		/// Reads the caml child nodes.
		/// </summary>
		/// <param name="nodes">The caml XML nodes.</param>
		/// <param name="currentFilter">The current filter.</param>
		private void ReadChildNodes(XmlNodeList nodes, FilterExpressionNodeCollection currentFilter)
		{
			foreach (XmlNode node in nodes)
			{
				FilterExpressionNode filter = null;
				switch (node.Name)
				{
					case AndCondition:
						filter = new FilterExpressionNode(
							FilterExpressionNodeType.AndBlock,
							this.GetNodeKey(string.Empty));
						this.ReadChildNodes(node.ChildNodes, filter.ChildNodes);
						break;
					case OrCondition:
						filter = new FilterExpressionNode(
							FilterExpressionNodeType.OrBlock,
							this.GetNodeKey(string.Empty));
						this.ReadChildNodes(node.ChildNodes, filter.ChildNodes);
						break;
					case DateRangesOverlapCondition:
						// Any DateRangesOverlap anywhere in the query makes the whole load fail.
						throw new NotImplementedException("DateRangesOverlap");
					default:
						// If a filter has not been set by this statement, then define the filter as follows:
						XmlNode fieldRef = node.SelectSingleNode(FieldRef);
						XmlNode value = node.SelectSingleNode(Value);

						// Get a condition.
						string conditionKey = node.Name;

						// Gets a field name.
						string name = fieldRef.Attributes[Name].Value;

						// Gets a field type.
						SPFieldType fieldType = SPFieldType.Invalid;
						object fieldValue = null;

						// Get a field type.
						if ((value != null) && (value.Attributes[Type] != null))
						{
							string fieldTypeString = value.Attributes[Type].Value;

							// now "UserMulti"
							if (string.Equals(fieldTypeString, "UserMulti", StringComparison.OrdinalIgnoreCase))
							{
								fieldTypeString = "User";
							}

							// Another type name that SPFieldType lacks (LookupMulti, a custom type)
							// leaves the type Invalid, so the value is read as text.
							if (Enum.IsDefined(typeof(SPFieldType), fieldTypeString))
							{
								fieldType = (SPFieldType)Enum.Parse(typeof(SPFieldType), fieldTypeString);
							}
						}

						// Get the value and their value type.
						SPField field = this.FindSPField(name);

						switch (fieldType)
						{
							// SPFieldType.DateTime
							case SPFieldType.DateTime:
								// CAML may contain not standard Today reference [Today-1] for backwards compatibility.
								XmlNode todayNode = value.SelectSingleNode(Today);
								// Eq on a date with a Today child becomes the Today condition, or
								// Yesterday when OffsetDays is "-1". Any other offset keeps Eq
								// with no value.
								if (conditionKey == EqCondition && value != null && todayNode != null)
								{
									// Today today as condition.
									if (todayNode.Attributes[OffsetDays] == null)
									{
										conditionKey = Today;
									}
									else if (todayNode.Attributes[OffsetDays].Value == "-1")
									{
										conditionKey = YesterdayKey;
									}

									break;
								}

								// Eq to a date condition.
								if (value != null && !string.IsNullOrEmpty(value.InnerText))
								{
									// Stored dates are ISO 8601 strings, which are turned into
									// DateTime values for the editor.
									fieldValue = SPUtility.CreateDateTimeFromISO8601DateTimeString(value.InnerText);
								}

								break;

							// SPFieldType.Boolean
							case SPFieldType.Boolean:
								// Read bool value.
								if (conditionKey == EqCondition && value != null)
								{
									bool result;
									// Accepts "true" or "false", or an integer where any non-zero
									// value is true. Anything else counts as false, so "1" gives
									// IsTrue and "abc" gives IsFalse.
									if (!bool.TryParse(value.InnerText, out result))
									{
										int intResult;
										result = int.TryParse(value.InnerText, out intResult) ? (intResult != 0) : false;
									}

									if (result)
									{
										conditionKey = IsTrue;
									}
									else
									{
										conditionKey = IsFalse;
									}

									break;
								}

								// Non-Eq boolean conditions keep the raw text. Only IsTrue,
								// IsFalse, IsNull and IsNotNull are offered for booleans, so
								// GetCondition below throws for other keys.
								if (value != null)
								{
									fieldValue = value.InnerText;
								}

								break;

							// SPFieldType.Number
							case SPFieldType.Number:
								{
									if (value != null)
									{
										fieldValue = value.InnerText;
									}

									// Show percentage
									SPFieldNumber numberField = field as SPFieldNumber;
									// Percentage fields store fractions but are edited as
									// percents, so a stored 0.25 is shown as 25. AddNodes divides
									// it back.
									if ((fieldValue != null) && (numberField != null) && (numberField.ShowAsPercentage))
									{
										// 1. Get double value from string
										double fieldDouble;
										string fieldString = fieldValue.ToString();
										// The invariant culture is tried first without group
										// separators, then the current culture, so both "0,25" and
										// "0.25" parse where the local separator differs.
										if (double.TryParse(fieldString, NumberStyles.Float, CultureInfo.InvariantCulture, out fieldDouble)
											|| double.TryParse(fieldString, NumberStyles.Any, CultureInfo.CurrentCulture, out fieldDouble))
										{
											// 2. Multiple to 100
											fieldValue = fieldDouble * 100;
										}
									}
								}

								break;

							// SPFieldType.Invalid = string
							default:
								if (value != null)
								{
									fieldValue = value.InnerText;
								}

								break;
						}

						// Create filter
						string nodeKey = this.GetNodeKey(name);
						// Throws when the condition key is not among those offered for the field's
						// type.
						ConditionElement condition = this.GetCondition(name, conditionKey);
						filter = new FilterExpressionNode(nodeKey, field.Title, condition, fieldValue);
						break;
				}

				if (filter != null)
				{
					currentFilter.Add(filter);
				}
			}
		}

		/// <summary>
		/// Gets the filter from condition list.
		/// </summary>
		/// <param name="fieldName">Name of the field.</param>
		/// <param name="conditionKey">The condition key.</param>
		/// <returns>ConditionElement</returns>
		private ConditionElement GetCondition(string fieldName, string conditionKey)
		{
			ConditionElementCollection conditions = this.CreateConditionsForField(fieldName);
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
		/// Gets a CAML.
		/// </summary>
		/// <param name="currentCaml">The current CAML.</param>
		/// <param name="filterCollection">The filter collection.</param>
		/// <returns>String with CAML</returns>
		private string GetCaml(string currentCaml, FilterExpressionNodeCollection filterCollection)
		{
			// With no filters and no stored query, an empty string is saved rather than an empty
			// Where.
			if (filterCollection.Count == 0 && string.IsNullOrEmpty(currentCaml))
			{
				return string.Empty;
			}

			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.XmlResolver = null;
			// An existing query is reused so that elements outside Where survive; only the Where
			// content is replaced.
			if (string.IsNullOrEmpty(currentCaml))
			{
				xmlDocument.LoadXml("<Where></Where>");
			}
			else
			{
				xmlDocument.LoadXml(currentCaml);
			}

			XmlNode whereNode = xmlDocument.SelectSingleNode("//Where");
			whereNode.InnerXml = string.Empty;

			// Unpacking must come first, because AddNodes throws on IsAnyOf. Normalising must
			// follow it so that the new Or blocks are made binary too.
			this.UnpackChoiceIsAnyOf(filterCollection);

			this.NormalizeConjuctions(filterCollection);

			this.AddNodes(filterCollection, whereNode);

			return xmlDocument.InnerXml;
		}

		/// <summary>
		/// Unpacks "Is any of" filter to normal "Or condition" from previously stored filters.
		/// </summary>
		/// <param name="parentNodes">Nodes.</param>
		private void UnpackChoiceIsAnyOf(FilterExpressionNodeCollection parentNodes)
		{
			for (int index = 0; index < parentNodes.Count; index++)
			{
				var node = parentNodes[index];

				switch (node.NodeType)
				{
					case FilterExpressionNodeType.Element:
						// Stored values from packed condition : [Choice] IsAnyOf ["One", "Two"]
						// We should unpack it for further data denormalization.
						// Collection has prototype: IEnumerable node.Value;
						if (node.Condition.Key == IsAnyOf)
						{
							string fieldName = this.GetFieldName(node);
							FilterExpressionNode node1 = new FilterExpressionNode(
								FilterExpressionNodeType.OrBlock,
								this.GetNodeKey(string.Empty));

							// The packed value is enumerated as strings, each giving one Eq child.
							foreach (string choice in (IEnumerable)node.Value)
							{
								node1.ChildNodes.Add(new FilterExpressionNode(
									this.GetNodeKey(fieldName),
									fieldName,
									this.GetCondition(fieldName, EqCondition),
									choice));
							}

							parentNodes[index] = node1;
						}

						break;

					default:
						break;
				}
			}

			foreach (FilterExpressionNode node in parentNodes)
			{
				if (node.HasChildNodes)
				{
					this.UnpackChoiceIsAnyOf(node.ChildNodes);
				}
			}
		}

		/// <summary>
		/// Normalizes the conjuctions.
		/// </summary>
		/// <param name="parentNodes">The parent nodes.</param>
		/// <param name="parentNode">The parent node.</param>
		private void NormalizeConjuctions(FilterExpressionNodeCollection parentNodes, FilterExpressionNodeType? parentNode = null)
		{
			// CAML And and Or take exactly two operands, and Where holds a single root. So the
			// root allows one node and a nested block allows two.
			bool isParentNull = parentNode == null;
			int compareCount = isParentNull ? 1 : 2;

			if (parentNodes.Count > compareCount)
			{
				FilterExpressionNode node = new FilterExpressionNode(parentNode == null ? FilterExpressionNodeType.AndBlock : parentNode.Value, this.GetNodeKey(string.Empty));
				// The leading nodes are wrapped into a new block of the parent's type, and the
				// recursion below splits that block again. For example, root a, b, c becomes
				// And(a, b, c), which becomes And(And(a, b), c).
				int count = parentNodes.Count - compareCount + 1;
				for (int index2 = 0; index2 < count; index2++)
				{
					FilterExpressionNode node3 = parentNodes[0];
					parentNodes.RemoveAt(0);
					node.ChildNodes.Add(node3);
				}

				parentNodes.Insert(0, node);
			}

			foreach (FilterExpressionNode node in parentNodes)
			{
				if (node.HasChildNodes)
				{
					this.NormalizeConjuctions(node.ChildNodes, node.NodeType);
				}
			}

			// This runs after the recursion, so cleanup is bottom-up: empty blocks are dropped and
			// single-child blocks are replaced by their child.
			for (int index = parentNodes.Count - 1; index >= 0; index--)
			{
				FilterExpressionNode node = parentNodes[index];
				if ((node.NodeType == FilterExpressionNodeType.AndBlock || node.NodeType == FilterExpressionNodeType.OrBlock) && node.ChildNodes.Count == 0)
				{
					parentNodes.RemoveAt(index);
					continue;
				}

				if ((node.NodeType == FilterExpressionNodeType.AndBlock || node.NodeType == FilterExpressionNodeType.OrBlock) && node.ChildNodes.Count == 1)
				{
					parentNodes[index] = node.ChildNodes[0];
					continue;
				}
			}
		}

		/// <summary>
		/// Adds all nodes from the collection to caml XML node.
		/// </summary>
		/// <param name="node">The filter.</param>
		/// <param name="parentNode">The parent node.</param>
		private void AddNodes(FilterExpressionNodeCollection node, XmlNode parentNode)
		{
			foreach (FilterExpressionNode node2 in node)
			{
				XmlElement element = null;
				switch (node2.NodeType)
				{
					case FilterExpressionNodeType.AndBlock:
						element = parentNode.OwnerDocument.CreateElement(AndCondition);
						this.AddNodes(node2.ChildNodes, element);
						break;
					case FilterExpressionNodeType.OrBlock:
						element = parentNode.OwnerDocument.CreateElement(OrCondition);
						this.AddNodes(node2.ChildNodes, element);
						break;
					case FilterExpressionNodeType.Element:
						// An empty string, rather than null, still creates the Value element with
						// its Type, and the Today element goes inside it.
						if (node2.Condition.Key == Today)
						{
							element = this.CreateAndSetFilterAttributes(parentNode.OwnerDocument, EqCondition, this.GetFieldName(node2), string.Empty);
							XmlElement todayElement = parentNode.OwnerDocument.CreateElement(Today);
							element.SelectSingleNode(Value).AppendChild(todayElement);
							break;
						}

						if (node2.Condition.Key == YesterdayKey)
						{
							element = this.CreateAndSetFilterAttributes(parentNode.OwnerDocument, EqCondition, this.GetFieldName(node2), string.Empty);
							XmlElement todayElement = parentNode.OwnerDocument.CreateElement(Today);
							// Yesterday is stored as Today with OffsetDays -1, which
							// ReadChildNodes maps back.
							SetXmlAttribute(todayElement, OffsetDays, "-1");
							element.SelectSingleNode(Value).AppendChild(todayElement);
							break;
						}

						if (node2.Condition.Key == IsTrue)
						{
							// Booleans are written as 1 or 0, which the reader also accepts.
							element = this.CreateAndSetFilterAttributes(parentNode.OwnerDocument, EqCondition, this.GetFieldName(node2), "1");
							break;
						}

						if (node2.Condition.Key == IsFalse)
						{
							element = this.CreateAndSetFilterAttributes(parentNode.OwnerDocument, EqCondition, this.GetFieldName(node2), "0");
							break;
						}

						if (node2.Condition.Key == IsAnyOf)
						{
							// Reaching this means UnpackChoiceIsAnyOf was not run first.
							throw new ArgumentException("Choice_IsAnyOf unpack in denormalization step");
						}

						element = this.CreateAndSetFilterAttributes(parentNode.OwnerDocument, node2.Condition.Key, this.GetFieldName(node2), node2.Value);
						break;
					default:
						break;
				}

				if (element != null)
				{
					parentNode.AppendChild(element);
				}
			}
		}

		/// <summary>
		/// Creates the and set filter attributes.
		/// </summary>
		/// <param name="xmlDocument">The XML document.</param>
		/// <param name="tagName">Name of the tag.</param>
		/// <param name="fieldName">Name of the field.</param>
		/// <param name="value">The value.</param>
		/// <returns>Caml element</returns>
		private XmlElement CreateAndSetFilterAttributes(XmlDocument xmlDocument, string tagName, string fieldName, object value)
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

			XmlElement element = xmlDocument.CreateElement(tagName);
			XmlElement fieldRefElement = xmlDocument.CreateElement(FieldRef);
			SetXmlAttribute(fieldRefElement, Name, fieldName);
			element.AppendChild(fieldRefElement);

			// A null value gives a condition with only a FieldRef, as IsNull and IsNotNull
			// require.
			if (value != null)
			{
				XmlElement valueElement = xmlDocument.CreateElement(Value);
				SPField field = this.FindSPField(fieldName);
				string fieldType = field.TypeAsString;
				// File and taxonomy fields are compared as Text in the Value Type.
				if (fieldType == "File")
				{
					fieldType = "Text";
				}

				if (fieldType == "TaxonomyFieldType" || fieldType == "TaxonomyFieldTypeMulti")
				{
					fieldType = "Text";
				}

				SetXmlAttribute(valueElement, Type, fieldType);

				if (field.Type == SPFieldType.User || field.Type == SPFieldType.Lookup)
				{
					// User and lookup values are item IDs (see the select items built in
					// CreateConditionsForField), so the comparison is by ID.
					SetXmlAttribute(fieldRefElement, LookupId, "True");
				}

				SPFieldDateTime fieldDateTime = field as SPFieldDateTime;
				if (fieldDateTime != null && fieldDateTime.DisplayFormat == SPDateTimeFieldFormatType.DateTime)
				{
					SetXmlAttribute(valueElement, IncludeTimeValue, "True");
				}

				// If this is a percentage, we need to divide
				SPFieldNumber fieldNumber = field as SPFieldNumber;
				if (fieldNumber != null && value != null && fieldNumber.ShowAsPercentage)
				{
					double fieldDouble;
					string fieldString = value.ToString();
					if (double.TryParse(fieldString, NumberStyles.Any, CultureInfo.CurrentCulture, out fieldDouble)
						|| double.TryParse(fieldString, NumberStyles.Any, CultureInfo.InvariantCulture, out fieldDouble))
					{
						// This is the reverse of the load step: 25 is written as 0.25.
						value = fieldDouble / 100;
					}
				}

				if (value is DateTime)
				{
					// Dates are written as ISO 8601, which is the format the reader parses.
					valueElement.InnerText = SPUtility.CreateISO8601DateTimeFromSystemDateTime((DateTime)value);
				}
				else
				{
					valueElement.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
				}

				element.AppendChild(valueElement);
			}

			return element;
		}

		/// <summary>
		/// Finds the sp field by its internal name.
		/// </summary>
		/// <param name="internalName">The internal name.</param>
		/// <returns>SPField</returns>
		[CLSCompliant(false)]
		protected virtual SPField FindSPField(string internalName)
		{
			if (string.IsNullOrEmpty(internalName))
			{
				return null;
			}

			// Depends on CurrentList, which is set only for the duration of the public provider
			// calls.
			SPFieldCollection fields = this.CurrentList.Fields;
			for (int fieldIndex = 0; fieldIndex < fields.Count; fieldIndex++)
			{
				// A field that throws while being read is skipped. The result is null when nothing
				// matches, and callers such as CreateConditionsForField map null to text
				// conditions.
				try
				{
					var field = fields[fieldIndex];

					if (field != null && field.InternalName == internalName)
					{
						return field;
					}
				}
				catch
				{
				}
			}

			return null;
		}

		/// <summary>
		/// Sets an XML attribute value in specified element.
		/// </summary>
		/// <param name="node">Element.</param>
		/// <param name="name">Names of attribute.</param>
		/// <param name="value">Value of attribute.</param>
		/// <returns>XmlAttribute of an SPField.InternalName</returns>
		private static XmlAttribute SetXmlAttribute(XmlElement node, string name, string value)
		{
			if (node == null)
			{
				throw new ArgumentNullException("node");
			}

			if (name == null)
			{
				throw new ArgumentNullException("name");
			}

			XmlAttribute attribute = null;
			// Reuses an existing attribute, so calling this twice overwrites the value instead of
			// duplicating it.
			if (!node.HasAttribute(name))
			{
				attribute = node.OwnerDocument.CreateAttribute(name);
				attribute = node.Attributes.Append(attribute);
			}
			else
			{
				attribute = node.GetAttributeNode(name);
			}

			attribute.Value = value;

			return attribute;
		}

		/// <summary>
		/// Saves the caml string.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="expressionKey">The expression key.</param>
		/// <param name="strCaml">The string caml.</param>
		protected virtual void SaveCamlString(string expressionPlace, string expressionKey, string strCaml)
		{
			this.CamlSource = strCaml;
		}

		/// <summary>
		/// Gets filters for field.
		/// </summary>
		/// <param name="fieldName">Field name.</param>
		/// <returns>Filters</returns>
		private ConditionElementCollection CreateConditionsForField(string fieldName)
		{
			SPField field = this.FindSPField(fieldName);
			ConditionElementCollection result = new ConditionElementCollection();

			// An unknown or missing field falls through to the text conditions.
			switch (field == null ? SPFieldType.Invalid : field.Type)
			{
				case SPFieldType.DateTime:
					result.Add(new ConditionElement(ConditionElementType.Custom, EqCondition, "Equals", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Custom, NeqCondition, "Does not equal", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Custom, GeqCondition, "Is greater than or equal to", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Custom, GtCondition, "Is greater than", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Custom, LeqCondition, "Is less than or equal to", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Custom, LtCondition, "Is less than", string.Empty));

					var dateTimeField = field as SPFieldDateTime;
					// Fields shown with time get a date-time picker; date-only fields get a date
					// picker.
					if (dateTimeField.DisplayFormat == SPDateTimeFieldFormatType.DateTime)
					{
						foreach (var el in result)
						{
							el.CustomControlType = GetAssemblyQualifiedName(typeof(DateTimeFilterControl));
						}
					}
					else
					{
						foreach (var el in result)
						{
							el.CustomControlType = GetAssemblyQualifiedName(typeof(DateFilterControl));
						}
					}

					// Today and Yesterday are inserted after the control types are assigned, so
					// they carry no input control. They go first in the list.
					result.Insert(0, new ConditionElement(ConditionElementType.Custom, Today, Today, string.Empty));
					result.Insert(1, new ConditionElement(ConditionElementType.Custom, YesterdayKey, YesterdayKey, string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Custom, NullCondition, "Is null", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Custom, NotNullCondition, "Is not null", string.Empty));
					break;

				case SPFieldType.Boolean:
					result.Add(new ConditionElement(ConditionElementType.Custom, IsTrue, "Is true", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Custom, IsFalse, "Is false", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Custom, NullCondition, "Is null", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Custom, NotNullCondition, "Is not null", string.Empty));
					break;

				case SPFieldType.Choice:
				case SPFieldType.MultiChoice:
					ConditionSelectItemCollection choices = new ConditionSelectItemCollection();
					// Choice fields derive from SPFieldMultiChoice, so this cast covers both
					// cases.
					foreach (string choice in ((SPFieldMultiChoice)field).Choices)
					{
						choices.Add(new ConditionSelectItem(choice, choice, string.Empty));
					}

					result.Add(new ConditionElement(ConditionElementType.SingleSelect, EqCondition, "Equals", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.SingleSelect, NeqCondition, "Does not equal", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.MultiSelect, IsAnyOf, "Is any of", string.Empty));
					// Only Eq, Neq and IsAnyOf get the item list; the null checks are added
					// afterwards without one.
					foreach (ConditionElement el in result)
					{
						el.Items = choices;
					}

					result.Add(new ConditionElement(ConditionElementType.Custom, NullCondition, "Is null", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Custom, NotNullCondition, "Is not null", string.Empty));
					break;

				case SPFieldType.User:
					ConditionSelectItemCollection users = new ConditionSelectItemCollection();

					// Options are every user of the root web, keyed by user ID to match the
					// LookupId comparison.
					foreach (SPUser user in SPContext.Current.Site.RootWeb.AllUsers)
					{
						users.Add(new ConditionSelectItem(user.ID.ToString(), user.Name, string.Empty));
					}

					result.Add(new ConditionElement(ConditionElementType.SingleSelect, EqCondition, "Equals", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.SingleSelect, NeqCondition, "Does not equal", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.MultiSelect, IsAnyOf, "Is any of", string.Empty));
					foreach (ConditionElement el in result)
					{
						el.Items = users;
					}

					result.Add(new ConditionElement(ConditionElementType.Custom, NullCondition, "Is null", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Custom, NotNullCondition, "Is not null", string.Empty));
					break;

				case SPFieldType.Lookup:
					ConditionSelectItemCollection lookupItems = new ConditionSelectItemCollection();

					SPFieldLookup lookup = field as SPFieldLookup;
					SPList lookupList = SPContext.Current.Site.AllWebs[lookup.LookupWebId].Lists[new Guid(lookup.LookupList)];

					if (lookupList != null)
					{
						var query = new SPQuery();
						// Options are keyed by item ID and labelled with the lookup column's text,
						// or empty when that is null.
						foreach (SPListItem item in lookupList.GetItems(query))
						{
							object valueObj = item[lookup.LookupField];
							string value = valueObj == null ? string.Empty : valueObj.ToString();
							lookupItems.Add(new ConditionSelectItem(item.ID.ToString(), value, string.Empty));
						}
						// The web opened through AllWebs is done with.
						lookupList.ParentWeb.Dispose();
					}

					result.Add(new ConditionElement(ConditionElementType.SingleSelect, EqCondition, "Equals", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.SingleSelect, NeqCondition, "Does not equal", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.MultiSelect, IsAnyOf, "Is any of", string.Empty));
					foreach (ConditionElement el in result)
					{
						el.Items = lookupItems;
					}

					result.Add(new ConditionElement(ConditionElementType.Custom, NullCondition, "Is null", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Custom, NotNullCondition, "Is not null", string.Empty));
					break;

				// For unknown fields, add a default condition
				default:
					result.Add(new ConditionElement(ConditionElementType.Text, EqCondition, "Equals", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Text, NeqCondition, "Does not equal", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Text, GeqCondition, "Is greater than or equal to", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Text, GtCondition, "Is greater than", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Text, LeqCondition, "Is less than or equal to", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Text, LtCondition, "Is less than", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Text, BeginsWithCondition, "Begins with", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Text, ContainsCondition, "Contains", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Custom, NullCondition, "Is null", string.Empty));
					result.Add(new ConditionElement(ConditionElementType.Custom, NotNullCondition, "Is not null", string.Empty));
					break;
			}

			return result;
		}

		/// <summary>
		/// Gets type as string with assembly.
		/// </summary>
		/// <param name="type">Type.</param>
		/// <returns>Assembly qualified name</returns>
		private static string GetAssemblyQualifiedName(Type type)
		{
			if (type == null)
			{
				throw new ArgumentNullException("type");
			}

			// Generic types use the short assembly name; other types use the full assembly display
			// name.
			if (type.IsGenericType)
			{
				return GetAssemblyQualifiedName(type.FullName, type.Assembly.GetName().Name);
			}

			return GetAssemblyQualifiedName(type.ToString(), type.Assembly.GetName().FullName);
		}

		/// <summary>
		/// Gets a qualified assembly name.
		/// </summary>
		/// <param name="typeFullName">Name of the type full.</param>
		/// <param name="typeAssemblyName">Name of the type assembly.</param>
		/// <returns>Assembly qualified name</returns>
		private static string GetAssemblyQualifiedName(string typeFullName, string typeAssemblyName)
		{
			if (typeFullName == null)
			{
				throw new ArgumentNullException("typeFullName");
			}

			if (typeAssemblyName == null)
			{
				throw new ArgumentNullException("typeAssemblyName");
			}

			return typeFullName + ", " + typeAssemblyName;
		}

		#endregion Public methods

		#region FilterExpressionProvider Members

		/// <summary>
		/// Loads the filters.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="expressionKey">The expression key.</param>
		/// <returns>Filters</returns>
		public override FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey)
		{
			// CurrentList is set per call and cleared in finally, so concurrent calls on one
			// instance would interfere with each other.
			this.CurrentList = GetListByExpressionPlace(expressionPlace);

			try
			{
				string caml = this.LoadCamlString(expressionPlace, expressionKey);
				return this.LoadExpressionFromCaml(caml);
			}
			finally
			{
				this.CurrentList = null;
			}
		}

		/// <summary>
		/// Saves the filters.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="expressionKey">The expression key.</param>
		/// <param name="filters">The filters.</param>
		public override void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters)
		{
			this.CurrentList = GetListByExpressionPlace(expressionPlace);

			try
			{
				string strCaml = this.GetCaml(this.LoadCamlString(expressionPlace, expressionKey), filters);
				this.SaveCamlString(expressionPlace, expressionKey, strCaml);
			}
			finally
			{
				this.CurrentList = null;
			}
		}

		/// <summary>
		/// Gets the new elements.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="parent">The parent.</param>
		/// <returns>Filters</returns>
		public override FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent)
		{
			this.CurrentList = GetListByExpressionPlace(expressionPlace);

			try
			{
				FilterExpressionNodeCollection filters = new FilterExpressionNodeCollection();
				SPFieldCollection fields = this.CurrentList.Fields;
				for (int fieldIndex = 0; fieldIndex < fields.Count; fieldIndex++)
				{
					try
					{
						SPField field = fields[fieldIndex];

						if (field != null && this.ShowField(field))
						{
							// The key carries the internal name, which GetFieldName later
							// recovers.
							filters.Add(new FilterExpressionNode(this.GetNodeKey(field.InternalName), field.Title));
						}
					}
					catch
					{
					}
				}

				// New elements are returned sorted by name for the picker.
				return filters.SortByName();
			}
			finally
			{
				this.CurrentList = null;
			}
		}

		/// <summary>
		/// Gets the element conditions.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="node">The node.</param>
		/// <returns>ConditionElementCollection</returns>
		public override ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node)
		{
			this.CurrentList = GetListByExpressionPlace(expressionPlace);

			try
			{
				return this.CreateConditionsForField(this.GetFieldName(node));
			}
			finally
			{
				this.CurrentList = null;
			}
		}

		/// <summary>
		/// Gets the element methods.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="node">The node.</param>
		/// <returns>MethodElementCollection</returns>
		public override MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node)
		{
			this.CurrentList = GetListByExpressionPlace(expressionPlace);

			try
			{
				// This provider offers no methods.
				return new MethodElementCollection();
			}
			finally
			{
				this.CurrentList = null;
			}
		}

		#endregion FilterExpressionProvider Members
	}

	#endregion CamlFilterExpressionProvider
}
