namespace Prirador.SharePoint.GridView
{
	using System;

	/// <summary>
	/// Сериализуемый элемент списка с дополнительной информацией о порядке
	/// </summary>
	[Serializable]
	public class SerializableOrderedListItem : IComparable
	{
		/// <summary>
		/// Конструктор по умолчанию
		/// </summary>
		public SerializableOrderedListItem()
		{
		}

		/// <summary>
		/// Конструктор с указанием элемента списка 
		/// </summary>
		/// <param name="itemText"></param>
		/// <param name="itemValue"></param>
		public SerializableOrderedListItem(string itemText, string itemValue) 
			: this()
		{
			ItemText = itemText;
			ItemValue = itemValue;
		}

		/// <summary>
		/// Конструктор с указанием элемента списка и порядка
		/// </summary>
		/// <param name="itemText"></param>
		/// <param name="itemValue"></param>
		/// <param name="order"></param>
		public SerializableOrderedListItem(string itemText, string itemValue, int order) 
			: this(itemText, itemValue)
		{
			Order = order;
		}

		/// <summary>
		/// Текст списка, который будет отображаться 
		/// </summary>
		public string ItemText { get; set; }

		/// <summary>
		/// Значение списка, которое будет отображаться
		/// </summary>
		public string ItemValue { get; set; }

		/// <summary>
		/// Порядок элемента
		/// </summary>
		public int Order { get; set; }

		#region IComparable Members

		/// <summary>
		/// Сравнение по порядку
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public int CompareTo(object obj)
		{
			// Сортируем по порядку
			if (obj is SerializableOrderedListItem)
			{
				// Sorting uses only Order; equal orders may be placed in any order by Array.Sort.
				return this.Order.CompareTo((obj as SerializableOrderedListItem).Order);
			}
			// A non-matching object, null included, counts as equal.
			return 0;
		}

		#endregion
	}
}
