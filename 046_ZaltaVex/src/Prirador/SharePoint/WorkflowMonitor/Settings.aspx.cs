/*
 * Layout page whose load step runs the licence check, so any trial or expiry notice is written
 * into phInnerControl; the returned result is not used.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WebControls;
using System.Linq.Expressions;
using Prirador.SharePoint.WorkflowMonitor;

namespace Prirador.SharePoint.WorkflowMonitor
{
	public class Settings : LicensePageBase
	{
		protected PlaceHolder phInnerControl;

		#region Events
		protected override void OnLoad(EventArgs e)
		{
			LicensePageBase.CheckLicense(this, phInnerControl, true);
		}
		#endregion
	}
}
