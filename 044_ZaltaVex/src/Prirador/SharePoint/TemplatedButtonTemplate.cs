/*
 * An ITemplate that puts a delete image into each grid row. When the row binds, the image reads
 * that row's in-use flag and ID from the shared DataTable by row index and sets a client click
 * script. The script either asks for confirmation and posts back "DeleteItem$ID" to the grid, or
 * shows an alert. Grid rows and table rows must be in the same order.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;



using Microsoft.SharePoint.WebControls;
namespace Prirador.SharePoint
{
    public class TemplatedButtonTemplate : ITemplate
    {
        private string text;
        private string commandName;
        /// <summary>
        /// Holds the value the page passes, the grid's UniqueID, which the script uses as the
        /// postback target.
        /// </summary>
        private string containingGridClientId;
        private DataTable table;
        private string fieldInUse;
        public TemplatedButtonTemplate(string containingGridClientId, DataTable allItems, string fieldName)
        {
            text = "Delete";
            this.containingGridClientId = containingGridClientId;
            commandName = "DeleteItem";
            table = allItems;
            fieldInUse = fieldName;
        }
        /// <summary>
        /// Called once per row. A plain HtmlImage has no server click, so its client script alone
        /// decides what a click does.
        /// </summary>
        public void InstantiateIn(Control container)
        {
            HtmlImage myButtonImage = new HtmlImage();
            myButtonImage.Src = "/_layouts/images/delete.gif";
            myButtonImage.DataBinding += new EventHandler(image_DataBinding);
            myButtonImage.Style.Add("cursor", "pointer");
            container.Controls.Add(myButtonImage);
            
        }

        private void image_DataBinding(object sender, EventArgs e)
        {
            HtmlImage b = (HtmlImage)sender;
            // The image's naming container is the grid row, so this cast throws if the template is
            // used outside an SPGridView.
            SPGridViewRow row = (SPGridViewRow)b.NamingContainer;
            int k = row.RowIndex;
            // Row k of the grid matches row k of table. A DBNull flag gives "", which is not
            // "false", so such a row gets the alert.
            string tableInUse = table.Rows[k][fieldInUse].ToString();
            // "DeleteItem$id" carries the row's item ID, which the page maps to that item's row when
            // the postback comes.
            string script = String.Format("{0}${1}", commandName, table.Rows[k]["ID"]);
            if (tableInUse.ToLower() == "false")
            {
                // If the user cancels the confirm, the script returns false and nothing is posted.
                // Otherwise it posts, for example, "DeleteItem$17" to the grid.
                b.Attributes["onClick"] = String.Format("javascript:if(!confirm('Are your sure you want to delete this list?')) return false;__doPostBack('{0}','{1}')", containingGridClientId, script);
            }
            else
            {
                b.Attributes["onClick"] = "alert('You can not delete this Tag List')";
            }
        }
    }
}
