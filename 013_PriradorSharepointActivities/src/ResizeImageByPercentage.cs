/*
 * Declares an activity class derived from BaseSharepointActivity that adds no properties and no
 * Execute override of its own.
 */
using ZaltaVex.Licensing.v3;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;


namespace Prirador.Sharepoint.Activities
{
    public class ResizeImageByPercentage : Prirador.Sharepoint.Activities.BaseSharepointActivity
    {
        /// <summary>
        /// Sets only the activity's Name; the constructor below has an empty body and does not call
        /// it.
        /// </summary>
        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "ResizeImageByPercentage";
        }

        public ResizeImageByPercentage()
        {
        }
    }
}
