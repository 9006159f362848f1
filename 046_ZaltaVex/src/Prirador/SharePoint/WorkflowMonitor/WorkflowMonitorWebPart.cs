/*
 * Web part that shows a prompt to open the tool pane until its personalized config string is set,
 * and then loads the WorkflowList user control with the current request URL as its source. Any
 * exception during child creation or load goes to HandleException, which sets an error flag,
 * clears the controls and shows the message; later lifecycle steps then skip their work. The
 * editor part edits the configuration, and RebindWF asks the loaded list to refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.Helpers;

namespace Prirador.SharePoint.WorkflowMonitor
{
	public class WorkflowMonitorWebPart : Microsoft.SharePoint.WebPartPages.WebPart
	{

        /// <summary>
        /// Saved through personalization and kept out of the default property grid; null reads back
        /// as an empty string.
        /// </summary>
        [Personalizable(true)]
        [WebBrowsable(false)]
        public string WPConfigProperty
        {
            get
            {
                if (!string.IsNullOrEmpty(_wpConfig))
                    return _wpConfig;
                else
                    return String.Empty;
            }
            set
            {
                _wpConfig = value;
            }
        }
        
        private string _wpConfig = string.Empty;

        private bool _error;
		private WorkflowList wl;
		public WorkflowMonitorWebPart()
		{
			this.ExportMode = WebPartExportMode.All;
		}

		protected override void CreateChildControls()
		{
			if (!_error)
			{
				try
				{
					base.CreateChildControls();
				}
				catch (Exception ex)
				{
					HandleException(ex);
				}
			}
        }

        protected override void OnLoad(EventArgs e)
        {
            if (!_error)
            {
                try
                {
                    base.OnLoad(e);
                    this.EnsureChildControls();

                    // The prompt's link calls the tool pane script with this part's ID so that the
                    // pane opens for this instance.
                    if (string.IsNullOrEmpty(WPConfigProperty))
                    {
                        this.Controls.Add(
                            new LiteralControl("<div class=\"UserGeneric\">" +
                                "To link to an list, <a href=\"javascript:MSOTlPn_ShowToolPane2Wrapper('Edit',this,'" + this.ID + "');\">open the tool panel</a> and then configure the source." +
                                "<p/></div>"));
                    }
                    else
                    {
						wl = Page.LoadControl("~/_controltemplates/15/Prirador.WorkflowMonitor/WorkflowList.ascx") as WorkflowList;
						wl.ID = "workflowList";
						// Source is the full URL of the current page request.
						wl.Source = this.Page.Request.Url.ToString();
						this.Controls.Add(wl);
                    }
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }
        }

		private void HandleException(Exception ex)
		{
			// Setting the flag first stops CreateChildControls and OnLoad from doing any work on
			// later calls for this instance.
			_error = true;
			this.Controls.Clear();

			this.Controls.Add(new LiteralControl(ex.Message));

		}

        public override EditorPartCollection CreateEditorParts()
        {
            var toolParts = new List<EditorPart>();

            EToolPart tp = new EToolPart(this.ID + "EToolPart", ResourceHelper.GetLocalizedString("tp_ToolPartName"));
			tp.CollapseState = PartChromeState.Normal; 
            toolParts.Add(tp);
            return new EditorPartCollection(toolParts);
        }

		/// <summary>
		/// Does nothing until OnLoad has loaded the list control.
		/// </summary>
		internal void RebindWF()
		{
			if (wl != null)
				wl.RefreshSource();
		}
	}
}
