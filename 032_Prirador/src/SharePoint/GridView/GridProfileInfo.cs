/*
 * Holds the saved grid layout for one web part: its id, a list of column settings and a counter.
 * The class is plain get/set data with no logic of its own.
 */
namespace Prirador.SharePoint.GridView
{
	using System.Collections.Generic;
	using Microsoft.SharePoint.WebPartPages;
	using Mediachase.BusinessFoundation.Data;

	/// <summary>Конфигурация GridView</summary>
	public class GridProfileInfo
	{
		private string _webPartId;
		private List<GridColumnInfo> _columnsInfo;
		private int _counter;

		/// <summary>
		/// Идентефикатор WebPart
		/// </summary>
		public string WebPartId
		{
			get
			{
				return this._webPartId;
			}
			set
			{
				this._webPartId = value;
			}
		}

		/// <summary>
		/// Not initialized here, so it stays null until assigned.
		/// </summary>
		public List<GridColumnInfo> ColumnsInfo
		{
			get
			{
				return this._columnsInfo;
			}
			set
			{
				this._columnsInfo = value;
			}
		}

		/// <summary>
		/// Счетчик для генерации уникальных Id полей
		/// </summary>
		public int Counter
		{
			get
			{
				return this._counter;
			}
			set
			{
				_counter = value;
			}
		}
	}
}
