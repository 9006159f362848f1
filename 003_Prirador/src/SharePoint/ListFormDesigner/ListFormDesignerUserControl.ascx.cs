/*
 * Renders a stored form document as a new-item form for a SharePoint list and, on save, creates a
 * list item from the values in the renderer's field controls. On first load BindForm loads the
 * document by FormDocumentId and sets up the FormRenderer with the list id, web URL and name taken
 * from that document. The IsBound view-state flag stops later postbacks from binding again. Both
 * pairs of save and cancel buttons share one handler per action. Saving runs with elevated
 * privileges, opens the web and list stored on the renderer, copies field values by walking its
 * control tree, then rebinds the form.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.BusinessFoundation.MetaForm;
using Prirador.BusinessFoundation;

namespace Prirador.SharePoint.ListFormDesigner
{
	public class ListFormDesignerUserControl : UserControl
	{
		protected Label lbMessage;
		protected FormRenderer fRenderer;
		protected Button btnOk;
		protected Button btnOk2;
		protected Button btnCancel;
		protected Button btnCancel2;

		private string _listId;
		public string ListId { 
			get { return _listId; }
			set { _listId = value; }
		}

		private string _webUrl = "";
		public string WebUrl
		{
			get { return _webUrl; }
			set { _webUrl = value; }
		}

		private int _formDocumentId;
		public int FormDocumentId { 
			get { return _formDocumentId; }
			set { _formDocumentId = value; }
		}

		private string _saveButtonText;
		public string SaveButtonText
		{
			get { return _saveButtonText; }
			set { _saveButtonText = value; }
		}

		private string _cancelButtonText;
		public string CancelButtonText
		{
			get { return _cancelButtonText; }
			set { _cancelButtonText = value; }
		}

		/// <summary>
		/// Kept in view state so it survives postbacks; it reads false until set, so only the first
		/// OnLoad binds the form.
		/// </summary>
		public bool IsBound
		{
			get
			{
				return ViewState["IsBound"] != null && (bool)ViewState["IsBound"];
			}
			set
			{
				ViewState["IsBound"] = true;
			}
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			btnOk.Click += btnOk_Click;
			btnOk2.Click += btnOk_Click;
			btnCancel.Click += btnCancel_Click;
			btnCancel2.Click += btnCancel_Click;
		}

		/// <summary>
		/// Cancel throws away the entered values by hiding any message and binding the form again
		/// from the stored document.
		/// </summary>
		void btnCancel_Click(object sender, EventArgs e)
		{
			lbMessage.Visible = false;
			BindForm();
		}

		void btnOk_Click(object sender, EventArgs e)
		{
			// If the page failed validation, return. This is required because the event
			// will run even in the page's state is not "IsValid".
			Page.Validate();
			if (!Page.IsValid)
				return;

			// Access-denied catching is turned off around the elevated block and restored
			// afterwards, so an access failure throws here instead of going to SharePoint's
			// access-denied handling.
			bool catchState = SPSecurity.CatchAccessDeniedException;
			SPSecurity.CatchAccessDeniedException = false;

			SPSecurity.RunWithElevatedPrivileges(() =>
			{
				// A new SPSite is built from the current site's id inside the delegate so that it
				// carries the elevated identity; objects from the current context would keep the
				// user's rights.
				using (var site = new SPSite(SPContext.Current.Site.ID))
				{
					using (SPWeb spWeb = site.OpenWeb(fRenderer.WebUrl))
					{
						try
						{
							// ListId is the GUID string that BindForm copied from the document; a
							// malformed value makes the Guid constructor throw, and the catch
							// below shows the error.
							SPList spList = spWeb.Lists[new Guid(fRenderer.ListId)];
							if (spList != null)
							{
								SPListItem newItem = spList.Items.Add();
								UpdateListItem(newItem, fRenderer.Controls);
								newItem.Update();
								lbMessage.ForeColor = System.Drawing.Color.Green;
								lbMessage.Text = "Item has been successfully created.";
								lbMessage.Visible = true;
								BindForm();
							}
						}
						catch (Exception ex)
						{
							lbMessage.ForeColor = System.Drawing.Color.Red;
							lbMessage.Text = ex.ToString();
							lbMessage.Visible = true;
							SPSecurity.CatchAccessDeniedException = catchState;
						}
					}
				}
			});
			SPSecurity.CatchAccessDeniedException = catchState;
		}

		/// <summary>
		/// Recurses depth-first through the whole control tree because field controls can sit
		/// inside nested containers. A later control for the same field overwrites an earlier one's
		/// value.
		/// </summary>
		private void UpdateListItem(SPListItem newItem, ControlCollection controls)
		{
			if (controls != null && controls.Count > 0)
			{
				foreach (Control ctrl in controls)
				{
					var bfc = ctrl as BaseFieldControl;
					if (bfc != null)
					{
						Guid fieldId = Guid.Empty;
						if (bfc.Field != null)
							fieldId = bfc.Field.Id;
						if (fieldId != Guid.Empty)
							newItem[fieldId] = bfc.Value;
					}
					UpdateListItem(newItem, ctrl.Controls);
				}
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			bool catchState = SPSecurity.CatchAccessDeniedException;
			SPSecurity.CatchAccessDeniedException = false;
			base.OnLoad(e);
			if (!IsBound)
			{
				BindForm();
				IsBound = true;
			}

			// The captions are set again on every load because the text properties are plain
			// fields and are not kept in view state.
			btnCancel.Text = btnCancel2.Text = CancelButtonText;
			btnOk.Text = btnOk2.Text = SaveButtonText;
			SPSecurity.CatchAccessDeniedException = catchState;
		}

		private void BindForm()
		{
			FormDocument formDocument = LFDListUtilities.LoadFormFromList(FormDocumentId);
			if (formDocument != null)
			{
				fRenderer.FormDocumentData = formDocument;
				fRenderer.FormType = ListFormType.New;
				// DocumentType and Owner supply the list GUID and web URL that btnOk_Click later
				// reads back from the renderer.
				fRenderer.ListId = formDocument.DocumentType;
				fRenderer.WebUrl = formDocument.Owner;
				fRenderer.FormName = formDocument.Name;
				fRenderer.DataBind();
			}
			else
			{
				lbMessage.Text = string.Format("Form document with id='{0}' was not found", FormDocumentId);
				lbMessage.Visible = true;
			}
		}
	}
}
