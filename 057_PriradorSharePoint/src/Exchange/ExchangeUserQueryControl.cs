/*
 * Runs picker-dialog searches against Exchange. Settings are deserialized from the dialog's
 * CustomProperty, ExchangeHelper resolves the search text, and each match becomes a row with ID
 * (address) and Name. GetEntity turns a chosen row back into a resolved entity.
 */
using System;
using System.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.Exchange.WebServices.Data;

namespace Prirador.SharePoint.Exchange
{
    [System.CLSCompliant(false)]
    public class ExchangeUserQueryControl : SimpleQueryControl
    {
        /// <summary>
        /// Read anew on each access from PickerDialog, so it is only usable once the control sits
        /// in a dialog.
        /// </summary>
        public Prirador.SharePoint.MiniCalendar.DataSourceSetting DataSource{ get {
            return Prirador.SharePoint.MiniCalendar.DataSourceSetting.Deserialize(this.PickerDialog.CustomProperty);
        }}
        public ExchangeUserQueryControl()
        {
            base.Load+=new EventHandler(this.Page_Load);
            
        }

        private void Page_Load(object sender, EventArgs e)
        {
            // Only on the first request is "Name" added as the search column option.
            if (!Page.IsPostBack)
            {
                EnsureChildControls();
                mColumnList.Items.Add("Name");
            }
        }
        /// <summary>
        /// groupName, pageIndex and pageSize are not used. A null or empty result yields an empty
        /// table and a count of 0. PageSize is set to the row count, so every match shows on one
        /// page.
        /// </summary>
        protected override int IssueQuery(string search, string groupName,
            int pageIndex, int pageSize)
        {
            var ds = this.DataSource;

            var helper = new ExchangeHelper(ds);

            NameResolutionCollection users = helper.ResolveName(search);
            DataTable dt = new DataTable();
            dt.Columns.Add("ID");
            dt.Columns.Add("Name");
            if (users != null && users.Count > 0)
            {
                foreach (NameResolution user in users)
                {
                    DataRow dr = dt.NewRow();
                    dr["ID"] = user.Mailbox.Address;
                    dr["Name"] = user.Mailbox.Name;


                    dt.Rows.Add(dr);
                }
            }

            PickerDialog.Results = dt;
            PickerDialog.ResultControl.PageSize = dt.Rows.Count;
            return dt.Rows.Count;
        }

        /// <summary>
        /// The row is trusted as already resolved, and its key is the address, matching the key
        /// ValidateEntity sets.
        /// </summary>
        public override PickerEntity GetEntity(DataRow dr)
        {
            PickerEntity entity = new PickerEntity();
            entity.DisplayText = dr["Name"].ToString();
            entity.Key = dr["ID"].ToString();
            entity.Description = "";
            entity.IsResolved = true;
            return entity;
        }
    }
}
