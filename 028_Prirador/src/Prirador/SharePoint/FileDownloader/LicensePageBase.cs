/*
 * Gives layouts pages a LicenseInfo slot that holds an untyped license object for the life of the
 * page instance.
 */
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using System.Xml.Serialization;
using System.Security;
using System.Security.Cryptography;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.FileDownloader {
    public class LicensePageBase : LayoutsPageBase
    {
        private object m_oLicenseInfo;

        internal object LicenseInfo { get => m_oLicenseInfo; set => m_oLicenseInfo=value; }
    }
}
