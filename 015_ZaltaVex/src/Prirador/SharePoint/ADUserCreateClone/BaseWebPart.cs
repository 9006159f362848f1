using System;
using System.Web.UI;
using System.Security.Permissions;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.ADUserCreateClone
{
    [System.CLSCompliant(false)]
    public class BaseWebPart : AjaxBasePart
    {
        private object _license;

        /// <summary>
        /// Typed as object. AboutToolPart casts it to ZaltaVex SecureLicense, and null means no
        /// licence was found.
        /// </summary>
        protected internal object License
        {
            get { return _license; }
            set { _license = value; }
        }

        /// <summary>
        /// Ctr
        /// </summary>
        public BaseWebPart()
        {

        }
    }
}
