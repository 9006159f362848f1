/*
 * Supplies the designer variant of the header template: a grey (#aeaeae) div showing the data item
 * Title inside angle brackets, or a placeholder when the title is missing.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Prirador.BusinessFoundation.MetaForm;
using System.Data.SqlClient;

using Prirador.BusinessFoundation;

namespace Prirador.BusinessFoundation.MetaForm
{
    public class TableLayoutHeaderDesignerTemplate : ITemplate, INamingContainer
    {
        #region ITemplate Members

        public void InstantiateIn(Control container)
        {
            HtmlGenericControl lbl = new HtmlGenericControl("div");
            lbl.DataBinding += new EventHandler(lbl_DataBinding);
            container.Controls.Add(lbl);
            // The color is an inline style on the div itself, so it overrides any inherited text
            // color.
            lbl.Style.Add(HtmlTextWriterStyle.Color, "#aeaeae");
        }


        void lbl_DataBinding(object sender, EventArgs e)
        {
            HtmlGenericControl c = (HtmlGenericControl)sender;
            
            if (c.NamingContainer is IDataItemContainer)
            {
                IDataItemContainer dataItemCont = (IDataItemContainer)c.NamingContainer;

                // Convert.ToString turns null into an empty string, so null and empty titles both
                // get the placeholder; a whitespace-only title does not.
                if (string.IsNullOrEmpty(Convert.ToString(DataBinder.Eval(dataItemCont.DataItem, "Title"))))
                {
                    // The entities display as the literal text <No title>.
                    c.InnerHtml = "&lt;No title&gt;";
                }
                else
                {
                    // Only the title is encoded; the brackets are literal entities. Example: Title
                    // "A&B" renders as &lt;A&amp;B&gt;.
                    c.InnerHtml = string.Format("&lt;{0}&gt;", HttpUtility.HtmlEncode(DataBinder.Eval(dataItemCont.DataItem, "Title").ToString()));
                }
            }
        }

        #endregion
    }
}
