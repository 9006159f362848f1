using System;
using System.Collections.ObjectModel;

namespace Prirador.SharePoint.FilterExpression
{
	/// <summary>
	/// One selectable condition. Type picks the editor that FilterExpressionConditionalHandler
	/// builds, and Key is compared with "IsNull" and "IsNotNull" there. Instances are kept in view
	/// state, so the class must stay serializable.
	/// </summary>
	[Serializable]
	public class ConditionElement 
	{
		#region private members
		/// <summary>
		/// All fields start null. Only the constructors used and the property setters fill them.
		/// </summary>
		private string _key = null;
		private string _name = null;
		private string _description = null;

		/// <summary>
		/// Defaults to the first enum member when only the parameterless constructor is used.
		/// </summary>
		private ConditionElementType _type;
		/// <summary>
		/// For Custom elements, a user control path loaded through Page.LoadControl. The loaded
		/// control must implement IConditionValue.
		/// </summary>
		private string _customControlPath = null;
		/// <summary>
		/// For Custom elements, a "type,assembly" string whose type is created with Activator. If
		/// both this and the path are set, both controls are created and added.
		/// </summary>
		private string _customControlType = null;

		/// <summary>
		/// Choices for SingleSelect and MultiSelect. Key becomes the list value and Name the shown
		/// text.
		/// </summary>
		private ConditionSelectItemCollection _items = null;
		#endregion

		#region public constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="ConditionElement"/> class.
		/// </summary>
		public ConditionElement()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ConditionElement"/> class.
		/// </summary>
		/// <param name="t">The t.</param>
		/// <param name="key">The key.</param>
		public ConditionElement(ConditionElementType t, string key)
		{
			this.Type = t;
			this.Key = key;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ConditionElement"/> class.
		/// </summary>
		/// <param name="t">The t.</param>
		/// <param name="key">The key.</param>
		/// <param name="name">The name.</param>
		/// <param name="description">The description.</param>
		public ConditionElement(ConditionElementType t, string key, string name, string description)
		{
			this.Type = t;
			this.Key = key;
			this.Name = name;
			this.Description = description;
		}

        /// <summary>
        /// Used for select-type elements, where items supply the dropdown or list entries.
        /// </summary>
        public ConditionElement(ConditionElementType t, string key, string name, string description, ConditionSelectItemCollection items)
		{
			this.Type = t;
			this.Key = key;
			this.Name = name;
			this.Description = description;
			// The collection is stored as given, so later changes to it show through this element.
			this.Items = items;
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

		/// <summary>
		/// Gets or sets the type.
		/// </summary>
		/// <value>The type.</value>
		public ConditionElementType Type
		{
			get
			{
				return _type;
			}
			set
			{
				_type = value;
			}
		}

		/// <summary>
		/// Gets or sets the custom control path.
		/// </summary>
		/// <value>The custom control path.</value>
		public string CustomControlPath
		{
			get
			{
				return _customControlPath;
			}
			set
			{
				_customControlPath = value;
			}
		}

		/// <summary>
		/// Gets or sets the type of the custom control.
		/// </summary>
		/// <value>The type of the custom control.</value>
		public string CustomControlType
		{
			get
			{
				return _customControlType;
			}
			set
			{
				_customControlType = value;
			}
		}

		/// <summary>
		/// Gets or sets the items.
		/// </summary>
		/// <value>The items.</value>
		public ConditionSelectItemCollection Items
		{
			get
			{
				return _items;
			}
			set
			{
				_items = value;
			}
		}
		#endregion
    }

	/// <summary>
	/// Serializable so a collection of elements can round-trip through view state with its nodes.
	/// </summary>
	[Serializable]
	public class ConditionElementCollection : Collection<ConditionElement>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ConditionElementCollection"/> class.
		/// </summary>
		public ConditionElementCollection() : base()
		{
		}
	}
}
