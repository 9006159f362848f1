/*
 * Layout page with an inner placeholder; its load override does nothing, so no licence notice is
 * written here.
 */
using System;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Prirador.SharePoint.WorkflowMonitor;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.WorkflowMonitor
{
	public class WorkflowMonitorSettings : LicensePageBase
	{
		protected PlaceHolder phInnerControl;

		protected override void OnLoad(EventArgs e)
		{
		}
	}
}
