using System;
using System.Collections.ObjectModel;

namespace Prirador.SharePoint.FilterExpression
{
	/// <summary>
	/// One choice of a select element. Key is the value stored in the handler's Value, and Name is
	/// the visible text.
	/// </summary>
	[Serializable]
	public class ConditionSelectItem
	{
		#region private members
		/// <summary>
		/// Null until set, and the list binding then shows an empty entry.
		/// </summary>
		private string _key = null;
		private string _name = null;
		private string _description = null;
		#endregion

		#region public constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="ConditionSelectItem"/> class.
		/// </summary>
		public ConditionSelectItem()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ConditionSelectItem"/> class.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="name">The name.</param>
		/// <param name="description">The description.</param>
		public ConditionSelectItem(string key, string name, string description)
		{
			this.Key = key;
			this.Name = name;
			this.Description = description;
		}
		#endregion

		#region public properties
		/// <summary>
		/// Gets or sets the key.
		/// </summary>
		/// <value>The key.</value>
		public string Key
		{
			get
			{
				return _key;
			}
			set
			{
				_key = value;
			}
		}

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>The name.</value>
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
			}
		}

		/// <summary>
		/// Gets or sets the description.
		/// </summary>
		/// <value>The description.</value>
		public string Description
		{
			get
			{
				return _description;
			}
			set
			{
				_description = value;
			}
		}
		#endregion
	}

	/// <summary>
	/// Bound directly as the DataSource of the single-select and multi-select lists.
	/// </summary>
	[Serializable]
	public class ConditionSelectItemCollection : Collection<ConditionSelectItem>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ConditionSelectItemCollection"/> class.
		/// </summary>
		public ConditionSelectItemCollection() : base()
		{
		}
	}
}
