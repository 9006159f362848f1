/*
 * Builds the picker dialog that the Exchange entity editor opens, pairing the Exchange query
 * control with a table result control. The constructor swaps the table's default columns for two
 * half-width ones.
 */
using WebControl = Microsoft.SharePoint.WebControls;
using System;
using Microsoft.SharePoint.WebControls;
using System.Collections;

namespace Prirador.SharePoint.Exchange
{
    [System.CLSCompliant(false)]
    public class ExchangeUserPickerDialog : PickerDialog
    {
        public ExchangeUserPickerDialog()
            : base(new ExchangeUserQueryControl(), new TableResultControl(), new ExchangeUserEntityEditor())
        {
            ArrayList arr = ((TableResultControl)ResultControl).ColumnDisplayNames;
            arr.Clear();
            arr.Add("Name");
            arr.Add("Email");

            // These must match the DataTable columns that IssueQuery fills; "ID" holds the mailbox
            // address, which is why its header reads "Email".
            arr = ((TableResultControl)ResultControl).ColumnNames;
            arr.Clear();
            arr.Add("Name");
            arr.Add("ID");

            arr = ((TableResultControl)ResultControl).ColumnWidths;
            arr.Clear();
            arr.Add("50%");
            arr.Add("50%");
        }
    }
}
