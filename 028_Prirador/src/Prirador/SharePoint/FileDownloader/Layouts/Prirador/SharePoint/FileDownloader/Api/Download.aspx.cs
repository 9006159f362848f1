/*
 * An empty class with no members or behaviour.
 */
using System.Web.UI;

namespace Prirador.SharePoint.FileDownloader.Layouts.Prirador.SharePoint.FileDownloader.Api
{
    public class Download
    {
    }
}
