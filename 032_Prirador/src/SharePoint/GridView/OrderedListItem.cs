namespace Prirador.SharePoint.GridView
{
	using System;
	using System.Web.UI.WebControls;

	/// <summary>
	/// Элемент списка с дополнительной информацией о порядке
	/// </summary>
	[Serializable]
	public class OrderedListItem : IComparable
	{
		/// <summary>
		/// Конструктор по умолчанию
		/// </summary>
		public OrderedListItem()
		{
		}

		/// <summary>
		/// Конструктор с указанием элемента списка 
		/// </summary>
		/// <param name="item"></param>
		public OrderedListItem(ListItem item)
			: this()
		{
			Item = item;
		}

		/// <summary>
		/// Конструктор с указанием элемента списка и порядка
		/// </summary>
		/// <param name="item"></param>
		/// <param name="order"></param>
		public OrderedListItem(ListItem item, int order) 
			: this(item)
		{
			Order = order;
		}

		/// <summary>
		/// Эемент списка
		/// </summary>
		public ListItem Item { get; set; }

		/// <summary>
		/// Порядок элемента  
		/// </summary>
		public int Order { get; set; }

		#region IComparable Members

		/// <summary>
		/// Метод сравнения по порядку
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public int CompareTo(object obj)
		{
			// Сортируем по порядку
			if (obj is OrderedListItem)
			{
				// Compares only Order; any other object counts as equal, so mixed lists keep no
				// stable order.
				return this.Order.CompareTo((obj as OrderedListItem).Order);
			}
			// Returns 0 for null too, so nulls rank level with every item.
			return 0;
		}

		#endregion
	}
}
