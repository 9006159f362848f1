/*
 * Declares UnzipWebPart as a SharePoint web part with no members or behavior of its own.
 */
namespace Prirador.SharePoint.ZipUtility
{
    using System;
    using System.Web.UI;
    using System.Xml.Serialization;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebPartPages;

    [CLSCompliant(false)]
    public class UnzipWebPart : WebPart
    {
    }
}
