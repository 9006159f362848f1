namespace Prirador.SharePoint.FileDownloader.ControlTemplates
{
	public partial class ViewsPicker
	{
		protected global::System.Web.UI.WebControls.HiddenField vfd_hfViews;
	}
}
