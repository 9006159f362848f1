/*
 * A filter expression provider based on SQL Server table metadata. Its expressionPlace carries a
 * connection string and a table name separated by '#', and each call reads the columns from
 * INFORMATION_SCHEMA.COLUMNS. GetNewElements turns each column into a node keyed and labelled by
 * its name. GetElementConditions looks up that column's DATA_TYPE and returns conditions whose
 * keys, such as IsTrue or Today, are the ones WhereSqlBuilder converts. Saved filters live only in
 * this instance's CurrentNodeCollection.
 */
namespace Prirador.SharePoint.FilterExpression
{
	/// <summary>
	/// Metadata Filter Expressian provider for Sql Server
	/// </summary>
	public class SqlFilterExpressionProvider : FilterExpressionProvider
	{
		private const char InternalSplitValue = '#';

		private const string And = "And";

		private const string Or = "Or";

		private const string Eq = "Eq";

		private const string Neq = "Neq";

		private const string Geq = "Geq";

		private const string Gt = "Gt";

		private const string Leq = "Leq";

		private const string Lt = "Lt";

		private const string DateRangesOverlap = "DateRangesOverlap";

		private const string BeginsWith = "BeginsWith";

		private const string Contains = "Contains";

		private const string IsNotNull = "IsNotNull";

		private const string IsNull = "IsNull";

		private const string Value = "Value";

		private const string FieldRef = "FieldRef";

		private const string CaseToday = "Today";

		private const string Name = "Name";

		private const string Type = "Type";

		private const string LookupId = "LookupId";

		private const string IncludeTimeValue = "IncludeTimeValue";

		private const string OffsetDays = "OffsetDays";

		private const string IsTrue = "IsTrue";

		private const string IsFalse = "IsFalse";

		private const string Today = "Today";

		private const string Yesterday = "Yesterday";

		private const string IsAnyOf = "IsAnyOf";

		/// <summary>
		/// Holds the filters for this instance only; it stays null until the first load or save.
		/// </summary>
		private FilterExpressionNodeCollection _currentNodeCollection;

		private string _sqlTableName;

		public FilterExpressionNodeCollection CurrentNodeCollection
		{
			get { return _currentNodeCollection; }
			set { _currentNodeCollection = value; }
		}

		public string SqlTableName
		{
			get { return _sqlTableName; }
			set { _sqlTableName = value; }
		}

		/// <summary>
		/// Sets the name of the table.
		/// </summary>
		/// <param name="tableName">Name of the table.</param>
		public void SetTableName(string tableName)
		{
			SqlTableName = tableName;
		}

		/// <summary>
		/// Load fillter expression Nodes.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="expressionKey">The expression key.</param>
		/// <returns>The filter expression node collection object.</returns>
		public override FilterExpressionNodeCollection LoadFilters(string expressionPlace, string expressionKey)
		{
			// Creates an empty collection on the first load, and again after null was saved, so
			// this never returns null.
			if (CurrentNodeCollection == null)
				CurrentNodeCollection = new FilterExpressionNodeCollection();

			return CurrentNodeCollection;
		}

		/// <summary>
		/// Save the fillter expression Nodes.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="expressionKey">The expression key.</param>
		/// <param name="filters">The fillters collection object.</param>
		public override void SaveFilters(string expressionPlace, string expressionKey, FilterExpressionNodeCollection filters)
		{
			// Stores the reference as given, so later changes the caller makes to that collection
			// are seen by the next load.
			CurrentNodeCollection = filters;
		}

		/// <summary>
		/// Gets the new elements.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="parent"></param>
		/// <returns></returns>
		public override FilterExpressionNodeCollection GetNewElements(string expressionPlace, FilterExpressionNode parent)
		{
			// For example, "Data Source=.;Initial Catalog=Shop#Orders" splits into the connection
			// string "Data Source=.;Initial Catalog=Shop" and the table name "Orders" at index 1.
			// Without a '#', Split yields one item and reading index 1 throws
			// IndexOutOfRangeException.
			string connectionString = expressionPlace.Split('#')[0];
			FilterExpressionNodeCollection filterExpressionNodeCollection = new FilterExpressionNodeCollection();
			// The connection is opened for this call only and disposed when the using block ends,
			// even when the query throws.
			using (System.Data.SqlClient.SqlConnection objSqlConnection = new System.Data.SqlClient.SqlConnection(connectionString))
			{
				objSqlConnection.Open();

				// The table name is passed as a parameter. TABLE_NAME is compared without a
				// schema, so same-named tables in any schema all contribute rows.
				string strSqlGetColumn = "SELECT [COLUMN_NAME], [DATA_TYPE] FROM [INFORMATION_SCHEMA].[COLUMNS] WHERE [TABLE_NAME] = @tableName";
				System.Data.SqlClient.SqlCommand sqlCommandGetColumn = new System.Data.SqlClient.SqlCommand(strSqlGetColumn, objSqlConnection);
				sqlCommandGetColumn.CommandType = System.Data.CommandType.Text;
				sqlCommandGetColumn.Parameters.AddWithValue("@tableName", expressionPlace.Split('#')[1]);

				using (System.Data.IDataReader dataReader = sqlCommandGetColumn.ExecuteReader())
				{
					while (dataReader.Read())
					{
						// Each column becomes a node whose key and title are both the column name,
						// which is how GetElementConditions later finds the column again through
						// node.Key.
						filterExpressionNodeCollection.Add(new FilterExpressionNode((string)dataReader["COLUMN_NAME"], (string)dataReader["COLUMN_NAME"]));
					}
				}
			}

			return filterExpressionNodeCollection;
		}

		/// <summary>
		/// Gets the element conditions.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="node">The node.</param>
		/// <returns></returns>
		public override ConditionElementCollection GetElementConditions(string expressionPlace, FilterExpressionNode node)
		{
			string connectionString = expressionPlace.Split('#')[0];
			ConditionElementCollection ceColl = new ConditionElementCollection();

			using (System.Data.SqlClient.SqlConnection objSqlConnection = new System.Data.SqlClient.SqlConnection(connectionString))
			{
				objSqlConnection.Open();

				string strSqlGetColumn = "SELECT [COLUMN_NAME], [DATA_TYPE] FROM [INFORMATION_SCHEMA].[COLUMNS] WHERE [TABLE_NAME] = @tableName";
				System.Data.SqlClient.SqlCommand sqlCommandGetColumn = new System.Data.SqlClient.SqlCommand(strSqlGetColumn, objSqlConnection);
				sqlCommandGetColumn.CommandType = System.Data.CommandType.Text;
				sqlCommandGetColumn.Parameters.AddWithValue("@tableName", expressionPlace.Split('#')[1]);

				using (System.Data.IDataReader dataReader = sqlCommandGetColumn.ExecuteReader())
				{
					while (dataReader.Read())
					{
						// Only a row whose COLUMN_NAME equals node.Key exactly, in a
						// case-sensitive ordinal comparison, adds conditions. If no column
						// matches, the result is empty.
						if ((string)dataReader["COLUMN_NAME"] == node.Key)
						{
							// The type name is lowered so the switch below matches however the
							// server cases it.
							string datatype = ((string)dataReader["DATA_TYPE"]).ToLowerInvariant();

							switch (datatype)
							{
								case "int":
								case "tinyint":
								case "smallint":
								case "bigint":
								case "numeric":
								case "decimal":
								case "float":
								case "real":
									// Numeric types get the six ordering comparisons.
									ceColl.Add(new ConditionElement(ConditionElementType.Text, Eq, "Equals", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Text, Neq, "Does not equal", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Text, Geq, "Is greater than or equal to", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Text, Gt, "Is greater than", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Text, Leq, "Is less than or equal to", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Text, Lt, "Is less than", string.Empty));
									break;
								// WhereSqlBuilder maps IsTrue and IsFalse to an equality with true
								// or false, which it writes as 1 or 0. IsNull and IsNotNull match
								// FilterElementType names, which it parses case-insensitively and
								// writes as IS NULL and IS NOT NULL.
								case "bit":
									// Condition with bool
									ceColl.Add(new ConditionElement(ConditionElementType.Custom, IsTrue, "Is true", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Custom, IsFalse, "Is false", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Custom, IsNull, "Is null", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Custom, IsNotNull, "Is not null", string.Empty));
									break;
								// String types add BeginsWith and Contains to the six comparisons.
								case "varchar":
								case "nvarchar":
								case "char":
									ceColl.Add(new ConditionElement(ConditionElementType.Text, Eq, "Equals", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Text, Neq, "Does not equal", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Text, Geq, "Is greater than or equal to", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Text, Gt, "Is greater than", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Text, Leq, "Is less than or equal to", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Text, Lt, "Is less than", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Text, BeginsWith, "Begins with", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Text, Contains, "Contains", string.Empty));
									break;
								case "datetime":
								case "smalldatetime":
									ceColl.Add(new ConditionElement(ConditionElementType.Custom, Eq, "Equals", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Custom, Neq, "Does not equal", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Custom, Geq, "Is greater than or equal to", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Custom, Gt, "Is greater than", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Custom, Leq, "Is less than or equal to", string.Empty));
									ceColl.Add(new ConditionElement(ConditionElementType.Custom, Lt, "Is less than", string.Empty));
									//Conditions with DateTime
									ceColl.Insert(0, new ConditionElement(ConditionElementType.Custom, CaseToday, "Today", string.Empty));
									ceColl.Insert(1, new ConditionElement(ConditionElementType.Custom, Yesterday, "Yesterday", string.Empty));
									break;
								// Other types, such as uniqueidentifier or text, get no
								// conditions.
								default:
									break;
							}
						}
					}
				}
			}

			return ceColl;
		}

		/// <summary>
		/// Gets the element methods.
		/// </summary>
		/// <param name="expressionPlace">The expression place.</param>
		/// <param name="node">The node.</param>
		/// <returns></returns>
		public override MethodElementCollection GetElementMethods(string expressionPlace, FilterExpressionNode node)
		{
			// No methods are offered for SQL columns, so this always returns an empty collection.
			return new MethodElementCollection();
		}
	}
}
