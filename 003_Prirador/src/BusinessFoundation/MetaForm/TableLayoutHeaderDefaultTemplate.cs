/*
 * Supplies a header template whose div, when data-bound inside an IDataItemContainer naming
 * container, shows that container's data item Title, HTML-encoded; in any other container the div
 * stays empty.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Prirador.BusinessFoundation.MetaForm
{
    public class TableLayoutHeaderDefaultTemplate : ITemplate, INamingContainer
    {
        #region ITemplate Members

        public void InstantiateIn(Control container)
        {
            HtmlGenericControl lbl = new HtmlGenericControl("div");
            lbl.DataBinding += new EventHandler(lbl_DataBinding);
            container.Controls.Add(lbl);
        }


        void lbl_DataBinding(object sender, EventArgs e)
        {
            HtmlGenericControl c = (HtmlGenericControl)sender;
            
            if (c.NamingContainer is IDataItemContainer)
            {
                IDataItemContainer dataItemCont = (IDataItemContainer)c.NamingContainer;
                // A null Title makes ToString throw here, unlike the designer template.
                c.InnerHtml = HttpUtility.HtmlEncode(DataBinder.Eval(dataItemCont.DataItem, "Title").ToString());
            }
        }

        #endregion
    }
}
