/*
 * Base class for layout pages that check the product licence; CheckLicense creates a VLicense and
 * returns its result, which also writes any notice into the given placeholder.
 */
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Prirador.SharePoint.WorkflowMonitor;

namespace Prirador.SharePoint.WorkflowMonitor
{
	public class LicensePageBase : LayoutsPageBase
	{
		internal object License
		{
			get;
			set;
		}

		internal static bool CheckLicense(LicensePageBase lcb, PlaceHolder ph, bool withAdd)
		{
			VLicense lic = new VLicense();
			var valid = lic.CheckLicense(ph);

			return valid;
		}
	}
}
