namespace Prirador.SharePoint.FormExtender
{
    /// <summary>The web part base the Form Extender's web part names (in no folder under this namespace): a plain SharePoint web part, as 003's.</summary>
    [System.CLSCompliant(false)]
    public class BaseWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
    }
}
