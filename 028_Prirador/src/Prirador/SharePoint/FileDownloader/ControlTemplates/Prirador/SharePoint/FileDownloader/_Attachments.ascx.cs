/*
 * Declares an empty Attachments class that has no members or behavior.
 */
namespace Prirador.SharePoint.FileDownloader.ControlTemplates.Prirador.SharePoint.FileDownloader
{
    public class Attachments
    {
    }
}
