/*
 * Layout page whose title and subtitle labels are exposed as text properties; loading runs the
 * licence check, which writes any notice into phInnerControl.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Administration;
using System.Web.UI.WebControls;
using System.Linq.Expressions;

namespace Prirador.SharePoint.WorkflowMonitor
{
	public class WorkflowStarter : LicensePageBase
	{
		protected Label lbPageTitle;
		protected Label lbPageSubTitle;
		protected PlaceHolder phInnerControl;

		/// <summary>
		/// Reads and writes the label directly, so lbPageTitle must be bound before this is used.
		/// </summary>
		public string Title
		{
			get { return this.lbPageTitle.Text; }
			set { this.lbPageTitle.Text = value; }
		}

		public string SubTitle
		{
			get { return this.lbPageSubTitle.Text; }
			set { this.lbPageSubTitle.Text = value; }
		}

		#region Events
		protected override void OnLoad(EventArgs e)
		{
			LicensePageBase.CheckLicense(this, phInnerControl, true);
		}
		#endregion
	}
}
