/*
 * Shows the configured mailboxes in a DataGrid bound from EmailBoxList, with a link to the edit
 * page for a new box. Grid Edit commands redirect to that page with the row's ID in the query
 * string, which the edit form reads as its Id. Delete commands remove the box and rebind the grid.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Prirador.SharePoint.IncomingEmail;
using Microsoft.SharePoint;

namespace IncomingEmail.ControlTemplates.IncomingEmail
{
    public class Pop3BoxesList : UserControl
    {
        #region Controls
        protected DataGrid dgBoxes;
        protected System.Web.UI.WebControls.Image Image1;
        protected System.Web.UI.WebControls.Image Image2;
        protected HyperLink hlNewBox;
        #endregion

        #region Private properties
        /// <summary>
        /// Stored in ViewState so the grid is bound only on the first request. Postbacks rely on
        /// the grid's view state, which is why Delete rebinds explicitly.
        /// </summary>
        private bool IsBound
        {
            get { return ViewState["BL_IsBound"] != null && bool.Parse(ViewState["BL_IsBound"].ToString()); }
            set { ViewState["BL_IsBound"] = value; }
        }
        #endregion

        #region Event Handlers
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            hlNewBox.NavigateUrl = SPContext.Current.Site.Url + "/_layouts/15/PriradorIncomingEmail/EditPop3Box.aspx";
			if (!IsBound)
			{
				BindData();
				IsBound = true;
			}
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            dgBoxes.ItemCommand += dgBoxes_ItemCommand;
        }

        void dgBoxes_ItemCommand(object source, DataGridCommandEventArgs e)
        {
            // Redirect with endResponse true ends the request, so the Delete check below is
            // reached only for other commands.
            if (e.CommandName == "Edit")
                Response.Redirect(SPContext.Current.Site.Url + "/_layouts/15/PriradorIncomingEmail/EditPop3Box.aspx?ID=" +
                                  e.CommandArgument.ToString(), true);

            if (e.CommandName == "Delete")
            {
                EmailBoxList.DeleteBox(int.Parse(e.CommandArgument.ToString()));
                BindData();
            }
        }
        #endregion

        #region Private methods
        private void BindData()
        {
            dgBoxes.DataSource = EmailBoxList.GetBoxItemsTable();
            dgBoxes.DataBind();
        }
        #endregion
    }
}
