/*
 * Renders a resource-management user control inside a SharePoint web part page, but only after a
 * license check passes. CreateChildControls adds a placeholder that the license check can write
 * into. When the license check passes, it forces IE edge rendering, loads the control from its
 * template path and sets the control's route from IsSettings, which reads the current edit or form
 * mode.
 */
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Prirador.ResourceManager
{
	[ToolboxItemAttribute(false)]
	public class ResourceWebPart : WebPart
	{
		private const string _ascxPath = @"~/_CONTROLTEMPLATES/15/Prirador.ResourceManagerWebPart/ResourceManagerWebPart/ResourceManagerUserControl.ascx";
		private bool _licensed;

		private Prirador.ResourceManager.ControlTemplates.ResourceManagerControl _userControl;

		/// <summary>
		/// True when the page's web part manager is in any mode other than browse, or when the form
		/// context is in a real mode other than Display, such as Edit or New.
		/// </summary>
		private bool IsSettings
		{
			get
			{
				var webPartManager = Microsoft.SharePoint.WebPartPages.SPWebPartManager.GetCurrentWebPartManager(Page);
				// the page itself is being edited
				return (webPartManager != null
					&& webPartManager.DisplayMode != Microsoft.SharePoint.WebPartPages.SPWebPartManager.BrowseDisplayMode)
					// or the form is in a mode other than display
					|| (SPContext.Current.FormContext.FormMode != Microsoft.SharePoint.WebControls.SPControlMode.Invalid
					&& SPContext.Current.FormContext.FormMode != Microsoft.SharePoint.WebControls.SPControlMode.Display);
			}
		}

		protected override void CreateChildControls()
		{
			var debugControl = new PlaceHolder();
			// Added before the check so that whatever the check writes into it is rendered even
			// when the license check fails.
			Controls.Add(debugControl);
			var vlicense = new VLicense();
			_licensed = vlicense.CheckLicense(debugControl);
			if (_licensed)
			{
				var meta = new HtmlMeta();
				meta.HttpEquiv = "X-UA-Compatible";
				meta.Content = "IE=EDGE";
				// Inserted at index 0 so the compatibility tag comes before other head elements,
				// since Internet Explorer honours X-UA-Compatible only when it appears early in
				// the head.
				Page.Header.Controls.AddAt(0, meta);
				var wpm = Microsoft.SharePoint.WebPartPages.SPWebPartManager.GetCurrentWebPartManager(this.Page);

				_userControl = Page.LoadControl(_ascxPath) as ControlTemplates.ResourceManagerControl;

				// Editing or non-display form modes open the settings view, and plain browsing
				// opens resource utilization.
				_userControl.Route = IsSettings ? "/settings" : "/resourceUtilization";

				Controls.Add(_userControl);
			}
		}
	}
}
