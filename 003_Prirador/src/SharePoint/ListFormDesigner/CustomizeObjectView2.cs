/*
 * Defines an application page that derives from LayoutsPageBase and whose Page_Load handler is
 * empty, so the class adds no behavior beyond its base page.
 */
using System;
using System.Web;
using Microsoft.SharePoint;
using System.Web.UI.WebControls;
using System.Web.UI;
using Prirador.BusinessFoundation.MetaForm;
using Prirador.BusinessFoundation;
using Microsoft.SharePoint.WebControls;
using System.Security.Permissions;
using Microsoft.SharePoint.Security;

namespace Prirador.SharePoint.ListFormDesigner
{
	[global::System.CLSCompliant(false)]
	public class CustomizeObjectView2 : LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            
        }
    }
}
