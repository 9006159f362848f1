namespace Prirador.SharePoint.FilterExpression
{
	using System;
	using System.Web.UI.WebControls;

	/// <summary>
	/// Элемент выбора условия
	/// </summary>
	[Serializable]
	public class ConditionSelectItem
	{
		private string _key;
		private string _name;
		private string _description;

		/// <summary>
		/// Конструктор
		/// </summary>
		public ConditionSelectItem() { }

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="key">Уникальный ключ</param>
		/// <param name="name">Имя условия</param>
		/// <param name="description">Описание(всплывающая подсказка)</param>
		public ConditionSelectItem(string key, string name, string description)
		{
			// The key identifies the choice; list controls bind it as the value and show Name.
			Key = key;
			Name = name;
			Description = description;
		}

		/// <summary>
		/// Уникальный ключ
		/// </summary>
		public string Key
		{
			get
			{
				return this._key;
			}
			set
			{
				_key = value;
			}
		}

		/// <summary>
		/// Имя условия
		/// </summary>
		public string Name
		{
			get
			{
				return this._name;
			}
			set
			{
				this._name = value;
			}
		}

		/// <summary>
		/// Описание(всплывающая подсказка)
		/// </summary>
		public string Description
		{
			get
			{
				return this._description;
			}
			set
			{
				this._description = value;
			}
		}
	}
}
