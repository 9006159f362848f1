#region using
using System.Collections.ObjectModel;

#endregion

namespace Prirador.SharePoint.FilterExpression
{
	/// <summary>
	/// Методы, которые доступны в CAML дизайнере.
	/// </summary>
	[System.Serializable]
	public class MethodElement
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="MethodElement"/> class.
		/// </summary>
		public MethodElement()
		{ }
		/// <summary>
		/// Initializes a new instance of the <see cref="MethodElement"/> class.
		/// </summary>
		/// <param name="key">The key.</param>
		public MethodElement(string key)
		{
			// Only Key is set; Name and Description stay null and Params stays an empty
			// collection.
			Key = key;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="MethodElement"/> class.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="name">The name.</param>
		/// <param name="description">The description.</param>
		public MethodElement(string key, string name, string description)
		{
			Key = key;
			Name = name;
			Description = description;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="MethodElement"/> class.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="name">The name.</param>
		/// <param name="description">The description.</param>
		/// <param name="items">The items.</param>
		public MethodElement(string key, string name, string description, MethodElementParams items)
		{
			Key = key;
			Name = name;
			Description = description;
			Params = items;
		}
		
		private string _key;
		/// <summary>
		/// Gets or sets the key.
		/// </summary>
		/// <value>The key.</value>
		public string Key
		{
			get { return _key; }
			set { _key = value; }
		}

		private string _name;
		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>The name.</value>
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		private string _description;
		/// <summary>
		/// Gets or sets the description.
		/// </summary>
		/// <value>The description.</value>
		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}

		private string _customControlPath;
		/// <summary>
		/// Gets or sets the custom control path.
		/// </summary>
		/// <value>The custom control path.</value>
		public string CustomControlPath
		{
			get { return _customControlPath; }
			set { _customControlPath = value; }
		}

		private string _customControlType;
		/// <summary>
		/// Gets or sets the type of the custom control.
		/// </summary>
		/// <value>The type of the custom control.</value>
		public string CustomControlType
		{
			get { return _customControlType; }
			set { _customControlType = value; }
		}

		/// <summary>
		/// Starts as an empty collection so Params is never null unless a caller assigns null.
		/// </summary>
		private MethodElementParams _params = new MethodElementParams();
		/// <summary>
		/// Gets or sets the params.
		/// </summary>
		/// <value>The params.</value>
		public MethodElementParams Params
		{
			get { return _params; }
			set { _params = value; }
		}
	}

	/// <summary>
	/// Список методов.
	/// </summary>
	[System.Serializable]
	public class MethodElementCollection : Collection<MethodElement>
	{
		/// <summary>
		/// Gets the <see cref="Prirador.SharePoint.FilterExpression.MethodElement"/> with the specified key.
		/// </summary>
		/// <value></value>
		public MethodElement this[string key]
		{
			get
			{
				// Linear search by exact, case-sensitive key; the first match wins and null is
				// returned when none matches.
				foreach (MethodElement me in this)
				{
					if (me.Key == key)
					{
						return me;
					}
				}
				return null;
			}
		}
	}
	/// <summary>
	/// Параметры, которые должны быть заполнены при вызове метода.
	/// </summary>
	[System.Serializable]
	public class MethodElementParams : Collection<object>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="MethodElementParams"/> class.
		/// </summary>
		public MethodElementParams()
		{ }
		/// <summary>
		/// Initializes a new instance of the <see cref="MethodElementParams"/> class.
		/// </summary>
		/// <param name="items">The items.</param>
		public MethodElementParams(params object[] items)
		{
			// A null array throws NullReferenceException here, unlike the null checks in the other
			// collections.
			foreach (object item in items)
			{
				this.Add(item);
			}
		}
	}
}
