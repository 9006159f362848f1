namespace Prirador.SharePoint.FilterExpression
{
	#region Using directives
	using System;
	using System.Collections.ObjectModel;
	using System.Xml.Serialization;
	using System.Web.Caching;
	#endregion

	/// <summary>
	/// Represents a SQL Method UserMethod
	/// </summary>
	[Serializable]
	public class MethodElement
	{
		//--- Public Methods ---//
		#region Public properties
		/// <summary>
		/// Key
		/// </summary>
		public string Key
		{
			get { return key; }
			set { key = value; }
		}

		/// <summary>
		/// Name
		/// </summary>
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		/// <summary>
		/// Return type
		/// </summary>
		public string Return
		{
			get { return returnType; }
			set { returnType = value; }
		}

		/// <summary>
		/// Sql query
		/// </summary>
		public string Sql
		{
			get { return sql; }
			set { sql = value; }
		}
		#endregion

		//--- Private variables ---//
		#region Private variables
		private string key;
		private string name;
		private string returnType;
		private string sql;
		#endregion

		//--- Constructor ---//
		#region Constructor and Destructors
		/// <summary>
		/// Basic constructor
		/// </summary>
		public MethodElement()
		{
			// All four values start empty, not null, so a parameterless instance can be compared
			// and serialized without null checks.
			key = string.Empty;
			name = string.Empty;
			returnType = string.Empty;
			sql = string.Empty;
		}

		/// <summary>
		/// Advanced constructor
		/// </summary>
		/// <param name="key">Key</param>
		/// <param name="name">Name</param>
		/// <param name="returnType">Return type</param>
		/// <param name="sql">Sql query</param>
		public MethodElement(string key, string name, string returnType, string sql)
		{
			// Values are stored as passed; nulls are kept as they are.
			this.key = key;
			this.name = name;
			this.returnType = returnType;
			this.sql = sql;
		}
		#endregion
	}

	/// <summary>
	/// MethodElement collection
	/// </summary>
	[Serializable]
	public class MethodElementCollection : Collection<MethodElement>
	{
		/// <summary>
		/// Basic contructor
		/// </summary>
		public MethodElementCollection()
		{
		}

		//--- Public Methods ---//
		#region Public Properties

		/// <summary>
		/// Get sql method by key
		/// </summary>
		public MethodElement this[string key]
		{
			// Linear search that returns the first element whose Key matches exactly,
			// case-sensitive, or null when none does.
			get
			{
				foreach (MethodElement method in this)
				{
					// Duplicate keys are allowed in the collection; only the earliest one can be
					// reached through this indexer.
					if (method.Key == key)
					{
						return method;
					}
				}
				return null;
			}
		}
		#endregion
	}

	/// <summary>
	/// Represents a Condition to be exported as condition list item
	/// </summary>
	[Serializable]
	public class ConditionSelectItemCollection : System.Collections.ObjectModel.Collection<ConditionSelectItem>
	{
		/// <summary>
		/// Basic Constructor
		/// </summary>
		public ConditionSelectItemCollection()
		{
		}

	}
}
