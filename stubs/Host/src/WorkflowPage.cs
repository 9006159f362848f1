// The host's workflow page: runs one workflow step (activity) on a list item, as a SharePoint Designer
// workflow would, with the item's workflow context and the host's workflow services. Not SharePoint.
using System;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;

namespace SharePointHost
{
    /// <summary>?step=<type>&amp;List=<list id> (or list=<title>)&amp;ID=<item id>&amp;<property>=<value>...; history goes to the "Workflow History" list.</summary>
    public class WorkflowPage : Page
    {
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<html><head><title>Workflow step</title></head><body><p><a href='Default.aspx'>Home</a></p>");
            var stepType = Request.QueryString["step"];
            if (stepType == null)
            {
                foreach (var type in HostRuntime.Parts.SelectMany(p => HostRuntime.TypesOf<Activity>(p)))
                    writer.Write("<p>{0}</p>", HttpUtility.HtmlEncode(type.AssemblyQualifiedName));
                writer.Write("</body></html>");
                return;
            }
            try
            {
                var step = (Activity)Activator.CreateInstance(Type.GetType(stepType, true));
                var list = SPContext.Current.List ?? SPContext.Current.Web.Lists[Request.QueryString["list"]];
                var item = list.GetItemById(int.Parse(Request.QueryString["ID"]));
                var properties = new SPWorkflowActivationProperties(item, SPContext.Current.Web.CurrentUser);
                var context = new WorkflowContext();
                context.Initialize(properties);
                foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(step))
                {
                    var value = property.Name == "__Context" ? context : (object)Request.QueryString[property.Name];
                    if (value is string) value = property.Converter.ConvertFromInvariantString((string)value);
                    if (value != null && !property.IsReadOnly) property.SetValue(step, value);
                }
                var status = WorkflowRunner.Run(step, properties.WorkflowId, new SPWinOeHostServices(properties));
                writer.Write("<p>{0}: {1}</p>", HttpUtility.HtmlEncode(step.GetType().Name), status);
            }
            catch (Exception ex)
            {
                writer.Write("<pre>{0}</pre>", HttpUtility.HtmlEncode((ex.InnerException ?? ex).ToString()));
            }
            writer.Write("<p><a href='ListPage.aspx?list=Workflow%20History'>Workflow History</a></p></body></html>");
        }
    }
}
