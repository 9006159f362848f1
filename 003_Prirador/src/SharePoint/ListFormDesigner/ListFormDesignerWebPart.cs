/*
 * A web part that hosts the form user control and passes its personalized settings (list, web,
 * form document id, button texts) into it when child controls are built. Localization is applied
 * on init and again on refresh, before the controls are rebuilt. Any exception during creation
 * replaces all children with a red label. The tool pane shows a custom property tool part, an
 * about part and the standard part.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using Prirador.BusinessFoundation;

namespace Prirador.SharePoint.ListFormDesigner
{
	[CLSCompliant(false)]
	public class ListFormDesignerWebPart : BaseWebPart
	{
		public const string CurrentVersionPostfix = "";
		ListFormDesignerUserControl userControl;

		public ListFormDesignerWebPart()
		{
			// A fixed ID gives the same value on every request, and GetToolParts passes it to the
			// custom tool part.
			ID = "PriradorListFormDesigner";
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// The localization is set during init, before CreateChildControls loads any localized
			// content.
			VFDUtility.SetCurrentLocalization(Localization);
		}
		/// <summary>
		/// Shared storage keeps one value for all users, while the properties below are
		/// personalized per user.
		/// </summary>
		string _localization = "1033.English";
		[Personalizable(true)]
		[WebPartStorage(Storage.Shared)]
		[WebBrowsable(false)]
		public string Localization
		{
			get { return _localization; }
			set { _localization = value; }
		}

		string _listId;
		[Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.User)]
		[WebBrowsable(false)]
		public string ListId
		{
			get { return _listId; }
			set { _listId = value; }
		}

		string _webUrl;
		[Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.User)]
		[WebBrowsable(false)]
		public string WebUrl
		{
			get { return _webUrl; }
			set { _webUrl = value; }
		}

		string _formName;
		[Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.User)]
		[WebBrowsable(false)]
		public string FormName
		{
			get { return _formName; }
			set { _formName = value; }
		}


		int _formDocumentId;
		[Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.User)]
		[WebBrowsable(false)]
		public int FormDocumentId
		{
			get { return _formDocumentId; }
			set { _formDocumentId = value; }
		}

		string _saveButtonText = "Save";
		[Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.User)]
		[WebBrowsable(false)]
		public string SaveButtonText
		{
			get { return _saveButtonText; }
			set { _saveButtonText = value; }
		}

		string _cancelButtonText = "Cancel";
		[Personalizable(System.Web.UI.WebControls.WebParts.PersonalizationScope.User)]
		[WebBrowsable(false)]
		public string CancelButtonText
		{
			get { return _cancelButtonText; }
			set { _cancelButtonText = value; }
		}

		protected override void CreateChildControls()
		{
			try
			{
				// Clearing first stops a second call from RefreshWebPart from adding a duplicate
				// user control.
				Controls.Clear();
				base.CreateChildControls();
				// When CheckLicense returns true, the method returns before loading the form
				// control, leaving only what the base class added.
				if (VFDUtility.CheckLicense(this, true))
					return;
				string controlPath = "/_controltemplates/Prirador.SharePoint.ListFormDesigner/ListFormDesignerUserControl.ascx";
				// The cast succeeds only if the .ascx at this path inherits
				// ListFormDesignerUserControl; otherwise the catch below shows the exception.
				userControl = (ListFormDesignerUserControl)Page.LoadControl(controlPath);
				// A stable ID keeps postback events from the control's buttons routed to the same
				// instance on every request.
				userControl.ID = "__VLFGUserControl";
				userControl.ListId = ListId;
				userControl.WebUrl = WebUrl;
				userControl.FormDocumentId = FormDocumentId;
				userControl.SaveButtonText = SaveButtonText;
				userControl.CancelButtonText = CancelButtonText;

				// Properties are set before Add because adding triggers the control's catch-up
				// lifecycle, whose OnLoad reads FormDocumentId and the button texts.
				Controls.Add(userControl);
			}
			catch (Exception ex)
			{
				Controls.Clear();
				var label = new Label();
				label.ForeColor = System.Drawing.Color.Red;
				// An ArgumentException gets the fixed "not selected or deleted" message; any other
				// exception shows its full text.
				if (ex is System.ArgumentException)
					label.Text = "Form has not been selected for the specified list or it has been deleted.";
				else
					label.Text = ex.ToString();
				Controls.Add(label);
			}
		}

		void CreateLicenseControl()
		{
			// The FindControl check keeps repeated calls from adding the notice block twice.
			if (FindControl("priradorDivLic") == null)
			{
				var divLic = new HtmlGenericControl();
				divLic.ID = "priradorDivLic";
				divLic.InnerHtml = divLic.InnerHtml = string.Format(
					"<div id='spanPriradorLicense'><div style='background-color:#ffffe1;padding:5px;'><blockquote style='border-left:solid 2px #CE3431; padding-left:10px; margin:5px; margin-left:15px; padding-top:3px; padding-bottom:3px'><table width='90%' style='background-color:#ffffe1;'><tr><td style='padding:3px;'><img alt='' border='0' src='{1}' /></td><td style='padding:5px;color:red;font-size:11px;font-names:Arial;'>{0}</td></tr></table></blockquote></div></div>",
					VFDUtility.GetLocalResourceObject("BetaWarning"),
					ResolveUrl("~/_layouts/images/Prirador.SharePoint.ListFormDesigner/attention.gif")
					);
				Controls.Add(divLic);
			}
		}


		public override ToolPart[] GetToolParts()
		{
			// Array order sets the display order in the tool pane: custom properties first, then
			// about, then the standard part.
			var toolparts = new ToolPart[3];
			var wptp = new WebPartToolPart();
			var customPropertyToolPart = new ListFormDesignerToolpart(ID);

			toolparts[2] = wptp;
			toolparts[1] = new AboutToolPart();
			toolparts[0] = customPropertyToolPart;

			return toolparts;
		}
		public void RefreshWebPart()
		{
			VFDUtility.SetCurrentLocalization(Localization);
			// Rebuilding the children makes changed property values and localization take effect
			// without another request.
			CreateChildControls();
		}
	}
}
