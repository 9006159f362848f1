using System;
using System.Web.UI;
using System.Collections.ObjectModel;

namespace Prirador.SharePoint.FilterExpression
{
	/// <summary>
	/// Serializable so that elements can be kept in ViewState, which the conditional handler does
	/// with its Element property.
	/// </summary>
	[Serializable]
	public class ConditionElement
	{
		private string _key;
		private string _name;
		private string _description;
		private ConditionElementType _type;
		/// <summary>
		/// Path passed to Page.LoadControl for Custom conditions; the loaded control must implement
		/// IConditionValue or the handler throws.
		/// </summary>
		private string _customControlPath;
		/// <summary>
		/// A "type, assembly" string for Custom conditions; the assembly part is required, or the
		/// handler throws.
		/// </summary>
		private string _customControlType;
		/// <summary>
		/// Only SingleSelect and MultiSelect conditions bind to these items; the other types leave
		/// them unused.
		/// </summary>
		private ConditionSelectItemCollection _items;

		/// <summary>
		/// Initializes a new instance of the <see cref="ConditionElement"/> class.
		/// </summary>
		public ConditionElement() { }
		/// <summary>
		/// Initializes a new instance of the <see cref="ConditionElement"/> class.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="key">The key.</param>
		public ConditionElement(ConditionElementType type, string key)
		{
			this.Type = type;
			this.Key = key;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="ConditionElement"/> class.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="key">The key.</param>
		/// <param name="name">The name.</param>
		/// <param name="description">The description.</param>
		public ConditionElement(
			ConditionElementType type,
			string key,
			string name,
			string description
			)
		{
			this.Type = type;
			this.Key = key;
			this.Name = name;
			this.Description = description;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="ConditionElement"/> class.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="key">The key.</param>
		/// <param name="name">The name.</param>
		/// <param name="description">The description.</param>
		/// <param name="items">The items.</param>
		public ConditionElement(
			ConditionElementType type,
			string key,
			string name,
			string description,
			ConditionSelectItemCollection items
		)
		{
			this.Type = type;
			this.Key = key;
			this.Name = name;
			this.Description = description;
			this.Items = items;
		}

		/// <summary>
		/// Gets or sets the key element.
		/// </summary>
		/// <value>The key.</value>
		public string Key { get { return _key; } set { _key = value; } }
		/// <summary>
		/// Gets or sets the name element.
		/// </summary>
		/// <value>The name element.</value>
		public string Name { get { return _name; } set { _name = value; } }
		/// <summary>
		/// Gets or sets the description element.
		/// </summary>
		/// <value>The description element.</value>
		public string Description { get { return _description; } set { _description = value; } }
		/// <summary>
		/// Gets or sets the type of condition element.
		/// </summary>
		/// <value>The type of condition element.</value>
		public ConditionElementType Type { get { return _type; } set { _type = value; } }
		/// <summary>
		/// Gets or sets the custom condition control path.
		/// </summary>
		/// <value>The custom condition control path.</value>
		public string CustomControlPath { get { return _customControlPath; } set { _customControlPath = value; } }
		
		/// <summary>
		/// Gets or sets the custom condition control type.
		/// </summary>
		/// <value>The custom condition control type.</value>
		public string CustomControlType { get { return _customControlType; } set { _customControlType = value; } }
	  /// <summary>
	  /// Gets or sets the condition items.
	  /// </summary>
	  /// <value>The items.</value>
		public ConditionSelectItemCollection Items { get { return _items; } set { _items = value; } }

	}

	/// <summary>
	/// Serializable so a whole collection can be stored in ViewState along with its elements.
	/// </summary>
	[Serializable]
	public class ConditionElementCollection : Collection<ConditionElement>
	{
		#region ctor
		/// <summary>
		/// Initializes a new instance of the <see cref="ConditionElementCollection"/> class.
		/// </summary>
		public ConditionElementCollection() { }
		#endregion
	}
}
