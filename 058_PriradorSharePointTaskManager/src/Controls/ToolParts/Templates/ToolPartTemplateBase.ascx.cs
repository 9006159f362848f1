/*
 * Base user control for tool part templates, in which Properties returns null and LoadProperties
 * ignores its input.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.TaskManager.Controls.ToolParts.Templates
{
	public class ToolPartTemplateBase : System.Web.UI.UserControl
	{
		public void Page_Load(object sender, System.EventArgs e)
		{
		}

		public virtual IDictionary<string, object> Properties
		{
			get
			{
				return null;
			}
		}

		public virtual void LoadProperties(IDictionary<string, object> props)
		{
			;
		}

		public void EnsureControls()
		{
			// Calls CreateChildControls directly, so each call builds the children again.
			this.CreateChildControls();
		}
	}
}
