namespace Prirador.SharePoint.GridView
{
	using System;
	using System.Drawing;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.WebControls.WebParts;
	using System.Web.Configuration;
	using System.Xml.Serialization;

	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Administration;
	using Microsoft.SharePoint.Utilities;
	using Microsoft.SharePoint.WebControls;
	using Microsoft.SharePoint.WebPartPages;

	using Mediachase.BusinessFoundation.Data;

	using Prirador.Licensing.Helpers;
	using ZaltaVex.Licensing.v3;

	/// <summary>
	/// Класс для регистрации ошибок и решения проблемы некорректной перезагрузки WP
	/// </summary>
	[CLSCompliant(false)]
	[XmlRoot(Namespace = "Prirador.SharePoint.Alert.AjaxBasePart")]
	public abstract class AjaxBasePart : LicensePartBase
	{
		#region
		/// <summary>
		/// A new GUID on each CreateChildControls keeps this part's validators apart from those of
		/// other parts on the same page.
		/// </summary>
		private string _controlGroup;
		private ValidationSummary _errorMessage;
		//Менеджера AJAX запросов
		private ScriptManager _ajaxManager;

		/// <summary>
		/// Менеджер AJAX запросов
		/// </summary>
		[WebPartStorage(Storage.None)]
		public ScriptManager AjaxManager
		{
			get
			{
				return this._ajaxManager;
			}
			set
			{
				this._ajaxManager = value;
			}
		}

		#region OnInit

		/// <summary>Retrieves the current ScriptManager instance for the current Page instance.</summary>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			// Only one ScriptManager may exist per page, so an existing one is reused.
			this._ajaxManager = ScriptManager.GetCurrent(this.Page);
			if (this._ajaxManager == null)
			{
				this._ajaxManager = new ScriptManager();
				this._ajaxManager.EnablePartialRendering = true;

				this._ajaxManager.EnableScriptGlobalization = true;
				this._ajaxManager.EnableScriptLocalization = true;

				// Put first in the form so it renders before any UpdatePanel that needs it.
				this.Page.Form.Controls.AddAt(0, this._ajaxManager);
			}
		}
		#endregion

		/// <summary>
		/// Invokes the fix that makes the SharePoint Onsubmit Hook work under the .NET Ajax UpdatePanel.
		/// </summary>
		private void FixOnSubmit()
		{
			if (this.Page.Form != null)
			{
				String onSubmitHook = this.Page.Form.Attributes["onsubmit"];
				// The returned value would stop partial postbacks inside an UpdatePanel, so the
				// wrapper still runs but its result is dropped.
				if (onSubmitHook == "return _spFormOnSubmitWrapper();")
					this.Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
			}

			ScriptManager.RegisterStartupScript(this, typeof(AjaxBasePart), "UpdatePanelFixup", @"
                _spOriginalFormAction = document.forms[0].action; 
                _spSuppressFormOnSubmitWrapper=true;
                ", true);
		}

		/// <summary>
		/// Creates the child controls.
		/// </summary>
		protected override void CreateChildControls()
		{
			base.CreateChildControls();

			this.FixOnSubmit();

			// Guards against a second call adding another summary and changing the validation
			// group.
			if (!this.Controls.Contains(this._errorMessage))
			{
				//Для различия последующих Validation элементов
				//Более подходящего решения не нашел
				this._controlGroup = Guid.NewGuid().ToString();

				this._errorMessage = new ValidationSummary();
				this._errorMessage.ID = "_ErrorContainer";
				this._errorMessage.ValidationGroup = this._controlGroup;
				this._errorMessage.BorderStyle = BorderStyle.Solid;
				this._errorMessage.BorderWidth = Unit.Pixel(3);
				this._errorMessage.BorderColor = Color.Red;

				this.Controls.Add(this._errorMessage);
			}
		}

		/// <summary>
		/// Регистрация ошибки для отображения в блоке <see cref="ValidationSummary" /> 
		/// </summary>
		/// <param name="message">Сообщение об ошибке</param>
		public void RegisterError(string message)
		{
			if (this.Controls.Contains(this._errorMessage))
			{
				int id;
				//получем ID для CustomValidator'a
				if (System.Web.HttpContext.Current.Items["GetUniqueControlId"] != null)
					id = (int)System.Web.HttpContext.Current.Items["GetUniqueControlId"];
				else
					id = 0;

				id++;
				System.Web.HttpContext.Current.Items["GetUniqueControlId"] = id;

				CustomValidator custommVallidator = new CustomValidator();
				custommVallidator.ID = "_Error_" + id;
				custommVallidator.ValidationGroup = this._controlGroup;
				custommVallidator.Display = ValidatorDisplay.None;

				// Set invalid at once, so the summary shows the message with no page validation.
				custommVallidator.IsValid = false;
				custommVallidator.ErrorMessage = message;

				this.Controls.Add(custommVallidator);
			}
			else
			{
				// Reached only when CreateChildControls has not added the summary.
				SPUtility.TransferToErrorPage("The CreateChildControls function of the AjaxBasePart has not been called.  You probably need to add \"base.CreateChildControls()\" to the top of your CreateChildControls override.");
			}
		} 
		#endregion
	}
}
