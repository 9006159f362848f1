using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Web.UI.WebControls;
using System.Web;

namespace Prirador.SharePoint.ResourceUtilization
{
	internal static class DropDownHelper
	{
		/// <summary>
		/// Аддит выпадающего списка по данным
		/// </summary>
		/// <param name="data">данные</param>
		/// <param name="control">выпадающий список</param>
		public static void FillDropDown(List<KeyValuePair<string, string>> data, DropDownList control)
		{
			// Sorts the caller's list in place before adding, so the caller's data order changes
			// too.
			data.Sort(
				delegate(KeyValuePair<string, string> item1,
					KeyValuePair<string, string> item2)
					{ return string.Compare(item1.Value, item2.Value); });
			foreach (KeyValuePair<string, string> pair in data)
				control.Items.Add(new ListItem(pair.Value, pair.Key));
		}

		/// <summary>
		/// Устанавогивает активные элементы в выпадающем списке
		/// </summary>
		/// <param name="objDD">список</param>
		/// <param name="valueField">поле из которого берется значение</param>
		/// <param name="textField">поде из которого берется текст</param>
		public static void SelectItem(DropDownList objDD, string valueField, string textField)
		{
			if (objDD == null)
				throw new ArgumentNullException("objDD");

			if (valueField != null)
			{
				// A match by value wins; text is only tried when no item has the given value.
				ListItem item = objDD.Items.FindByValue(valueField);

				if (item != null)
				{
					// Clearing first keeps a single selection, since DropDownList allows only one
					// selected item.
					objDD.ClearSelection();
					item.Selected = true;
					return;
				}
			}

			if (!string.IsNullOrEmpty(textField))
			{
				ListItem item = objDD.Items.FindByText(textField);

				if (item != null)
				{
					objDD.ClearSelection();
					item.Selected = true;
				}
			}
		}

	}
}
