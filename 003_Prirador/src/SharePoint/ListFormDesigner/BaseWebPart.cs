/*
 * Adds to the AJAX base part a License slot typed as object, which the about tool part reads and
 * casts to its license type.
 */
using System;
using System.Web.UI;
using Microsoft.SharePoint.WebPartPages;
using Prirador.BusinessFoundation.MetaForm;
using Microsoft.SharePoint;
using System.Security.Permissions;

namespace Prirador.SharePoint.ListFormDesigner
{
	[global::System.CLSCompliant(false)]
	public class BaseWebPart : AjaxBasePart
    {
        object _license = null;
        protected internal object License
        {
            get
            {
                return _license;
            }
            set { _license = value; }
        }
    }
}
