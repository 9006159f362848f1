/*
 * Declares a LayoutsPageBase page whose Page_Load handler is empty, adding no behavior.
 */
using System;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.ListFormDesigner
{

    public class FormItemEditPage : LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
