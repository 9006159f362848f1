/*
 * Lists the configured mailboxes in a DataGrid with edit and delete commands. The grid is filled
 * from PopBoxesManager.GetAllPopBoxes only on the first load, tracked by the BL_IsBound ViewState
 * flag, and afterwards keeps its rows through ViewState. The control hides itself unless it sits
 * on a LicensePageBase page and VLicense approves.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.IncomingEmail
{
    public class Pop3BoxesList : UserControl
    {
        protected DataGrid dgBoxes;
        protected HyperLink hlNewBox;

        /// <summary>
        /// Returns if control is bound really.
        /// </summary>
        bool IsBound
        {
            get { return ViewState["BL_IsBound"] != null && bool.Parse(ViewState["BL_IsBound"].ToString()); }
            set { ViewState["BL_IsBound"] = value; }
        }

        #region Events

        /// <summary>
        /// Override of OnLoad event for custom setting.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            hlNewBox.NavigateUrl = SPContext.Current.Site.Url + "/_layouts/PriradorIncomingEmail/EditPop3Box.aspx";
            #region Prirador License
            if (this.Page is LicensePageBase && new VLicense().CheckLicense())
            {
                this.Visible = true;
            }
            else
            {
                this.Visible = false;
            }
            #endregion
            #region Bind data
            // Binding happens once per page instance; later postbacks rely on ViewState, and a
            // delete calls Bind again to refresh the rows.
            if (!IsBound)
            {
                Bind();
                IsBound = true;
            }
            #endregion
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            dgBoxes.ItemCommand += dgBoxes_ItemCommand;
        }

        /// <summary>
        /// Edit sends the browser to the edit page with the row's CommandArgument as ID, which ends
        /// this request. Delete parses the same argument as an integer, removes that box and
        /// rebinds, so the grid drops the row at once.
        /// </summary>
        void dgBoxes_ItemCommand(object source, DataGridCommandEventArgs e)
        {
            if (e.CommandName == "Edit")
            {
                Response.Redirect(SPContext.Current.Site.Url + "/_layouts/PriradorIncomingEmail/EditPop3Box.aspx?ID=" + e.CommandArgument.ToString(), true);
            }
            if (e.CommandName == "Delete")
            {
                PopBoxesManager.RemovePopBox(int.Parse(e.CommandArgument.ToString()));
                Bind();
            }
        }

        #endregion

        #region Methods

        void Bind()
        {
           dgBoxes.DataSource = PopBoxesManager.GetAllPopBoxes();
           dgBoxes.DataBind();
        }

        #endregion
    }
}
