/*
 * Editor part for the Gantt web part's data source. It loads a user-control template into the tool
 * pane panel and moves site name, list id and data source settings between the template and the
 * edited part. Properties seeds the template from the part once, CreateChildControls loads the
 * template under the id PropertiesTemplate, and ApplyChanges finds it by that id and writes its
 * values back. OnInit first ensures an AJAX ScriptManager exists, in the same way as the web part
 * base.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Xml.Serialization;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using Prirador.SharePoint.TaskManager.Controls.ToolParts.Templates;

namespace Prirador.SharePoint.TaskManager.Controls.ToolParts
{
	/// <summary>
	/// rendering ToolPart for DataSourceTool 
	/// </summary>
	internal class DataSourceToolPart : SPEditorPart
	{
		private Dictionary<string, object> _propertyValues;
		private ToolPartTemplateBase _templateToolPart;
		public string ToolPartTemplateUrl
		{
			get
			{
				return "DataSourceToolPartTemplate.ascx";
			}
		}
		public virtual Dictionary<string, object> Properties
		{
			get
			{
				if (this._propertyValues == null)
				{
					GanttWebPart webpart = (GanttWebPart)this.WebPartToEdit;
					this._propertyValues = new Dictionary<string, object>();
					this._propertyValues.Add("SiteName", webpart.SiteName);
					// A non-empty ListName must be GUID text, otherwise the Guid constructor
					// throws FormatException; an empty ListName falls back to ListId.
					this._propertyValues.Add("ListId", string.IsNullOrEmpty(webpart.ListName) ? webpart.ListId : new Guid(webpart.ListName));
					this._propertyValues.Add("DataSourceConfig", webpart.DataSourceConfig);
				}

				return this._propertyValues;
			}
		}

		/// <summary>
		/// initialize class instance
		/// </summary>
		/// <param name="id"></param>
		/// <param name="title"></param>
		public DataSourceToolPart(string id, string title)
		: base(id, title)
		{
		}

		protected override void OnInit(EventArgs e)
		{
		    // Добавление сцрипт менеджера
            this.EnsureScriptManager();

			base.OnInit(e);
		}

		/// <summary>
		/// ensure ScriptManager
		/// </summary>
		private void EnsureScriptManager()
		{
			ScriptManager scriptManager = System.Web.UI.ScriptManager.GetCurrent(this.Page);
			bool isPartOfPreview = this.Parent is WebPartPreview;
			if (scriptManager == null && !isPartOfPreview)
			{
				scriptManager = new System.Web.UI.ScriptManager();
				scriptManager.EnablePartialRendering = true;
				scriptManager.EnableScriptGlobalization = true;
				scriptManager.EnableScriptLocalization = true;
				// The script is registered under AjaxBasePart's type and key, and ScriptManager
				// keys startup scripts by type and key, so a page that also hosts such a part gets
				// this script once.
				ScriptManager.RegisterStartupScript(this, typeof(AjaxBasePart), "UpdatePanelFixup", "\r\n_spOriginalFormAction = document.forms[0].action; \r\n_spSuppressFormOnSubmitWrapper=true;\r\n", true);
				if (this.Page.Form != null)
				{
					// Fix the webform submit
					string onsubmitValue = this.Page.Form.Attributes["onsubmit"];
					if (!string.IsNullOrEmpty(onsubmitValue) && onsubmitValue == "return _spFormOnSubmitWrapper();")
					{
						this.Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
					}
					// Index 0 places the manager ahead of every other form control, since a
					// ScriptManager must precede the controls that use it.
					this.Page.Form.Controls.AddAt(0, scriptManager);
				}
			}
		}

		/// <summary>
		/// Confirm Changes
		/// </summary>
		/// <returns></returns>
		public override bool ApplyChanges()
		{
			// Ensures the template exists with the PropertiesTemplate id, so the FindControl below
			// can locate it.
			this.EnsureChildControls();
			GanttWebPart webpart = (GanttWebPart)this.WebPartToEdit;
			ToolPartTemplateBase _templateToolPart = this.ControlPanel.FindControl("PropertiesTemplate") as ToolPartTemplateBase;
			IDictionary<string, object> properties = _templateToolPart.Properties;
			webpart.SiteName = properties["SiteName"].ToString();
			// The list is stored back as GUID text in ListName, which is the form the Properties
			// getter parses.
			webpart.ListName = ((Guid)properties["ListId"]).ToString();
			webpart.DataSourceConfig = ((DataSourceConfig)properties["DataSourceConfig"]);
			// Each apply gives the config a non-negative Version from a Random seeded with the
			// current millisecond.
			webpart.DataSourceConfig.Version = new Random(DateTime.Now.Millisecond).Next();
			return true;
		}

		public override void SyncChanges()
		{
			this.EnsureChildControls();
			GanttWebPart webpart = (GanttWebPart)this.WebPartToEdit;
		}

		/// <summary>
		/// ensure childControls
		/// </summary>
		protected override void CreateChildControls()
		{
			base.CreateChildControls();
			// get actual instance of ToolPartTemplate
			this._templateToolPart = (ToolPartTemplateBase)this.Page.LoadControl(string.Format("~/_controltemplates/15/Prirador.SharePoint.TaskManager/{0}", ToolPartTemplateUrl));
			this._templateToolPart.ID = "PropertiesTemplate";
			_templateToolPart.LoadProperties(this.Properties);

			// add childToolpart to parent
			this.ControlPanel.Controls.Add(_templateToolPart);
		}
	}
}
