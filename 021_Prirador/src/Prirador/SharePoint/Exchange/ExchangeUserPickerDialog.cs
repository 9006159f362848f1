using System.Web;
using System.Collections;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Prirador.SharePoint.Calendar;
using Prirador.SharePoint.Exchange;
using Microsoft.Exchange.WebServices.Data;


namespace Prirador.SharePoint.Calendar.ExchangePicker
{
	public class ExchangeUserPickerDialog : PickerDialog
	{
		#region Methods

		/// <summary>
		/// Constructor to create dialog for the Exchange user picker.
		/// </summary>
		public ExchangeUserPickerDialog() : base(new ExchangeUserQueryControl(), 
				new TableResultControl(), new ExchangeUserEntityEditor())
		{
			// Use column names so we can show different columns.
			ArrayList colList;

			// Display names and the keys they show are parallel lists, so each pair must stay in
			// the same order and count.
			colList = ((TableResultControl)ResultControl).ColumnDisplayNames;
			colList.Clear();
			colList.Add("Name");
			colList.Add("Email");

			colList = ((TableResultControl)ResultControl).ColumnNames;
			colList.Clear();
			colList.Add("Name");
			colList.Add("ID");

			colList = ((TableResultControl)ResultControl).ColumnWidths;
			colList.Clear();
			colList.Add("50%");
			colList.Add("50%");
		}

		#endregion Methods
	}
}
