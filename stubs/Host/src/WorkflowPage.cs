// The host's workflow page: runs one workflow step (activity) on a list item, as a SharePoint Designer
// workflow would, with the item's workflow context and the host's workflow services, or evaluates one
// condition (a static method that a designer rule calls) the same way. Not SharePoint.
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;

namespace SharePointHost
{
    /// <summary>
    /// ?step=<type>&amp;List=<list id> (or list=<title>)&amp;ID=<item id>&amp;<property>=<value>...; history goes to the "Workflow History" list.
    /// A class of conditions as step: &amp;condition=<method>&amp;value=<value>... (the values after the context, list id and item id, in order).
    /// </summary>
    public class WorkflowPage : Page
    {
        /// <summary>The conditions of a part: public static methods that take the workflow context, the list id and the item id first.</summary>
        private static MethodInfo[] ConditionsOf(Type type)
        {
            return type.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => m.ReturnType == typeof(bool) &&
                m.GetParameters().Select(p => p.ParameterType).Take(3).SequenceEqual(new[] { typeof(WorkflowContext), typeof(string), typeof(int) })).ToArray();
        }

        /// <summary>A condition's value as its parameter takes it: text as it is, an array from comma-separated items, else by the type's converter.</summary>
        private static object Argument(object value, Type type)
        {
            var text = value as string;
            if (text == null || type.IsAssignableFrom(typeof(string))) return value;
            return type == typeof(ArrayList) ? new ArrayList(text.Split(',')) : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }

        /// <summary>Runs a condition inside the workflow's run, as a rule is evaluated (a failing condition's history entry gets the workflow's id).</summary>
        private sealed class Rule : Activity
        {
            private readonly Func<bool> condition;
            public bool Result;
            public Rule(Func<bool> condition) { this.condition = condition; }
            protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext) { Result = condition(); return ActivityExecutionStatus.Closed; }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<html><head><title>Workflow step</title></head><body><p><a href='Default.aspx'>Home</a></p>");
            var stepType = Request.QueryString["step"];
            if (stepType == null)
            {
                foreach (var type in HostRuntime.Parts.SelectMany(p => HostRuntime.TypesOf<Activity>(p)))
                    writer.Write("<p>{0}</p>", HttpUtility.HtmlEncode(type.AssemblyQualifiedName));
                foreach (var type in HostRuntime.Parts.SelectMany(p => p.GetExportedTypes()).Where(t => t.IsAbstract && t.IsSealed && ConditionsOf(t).Length > 0))
                    writer.Write("<p>{0}: {1}</p>", HttpUtility.HtmlEncode(type.AssemblyQualifiedName), HttpUtility.HtmlEncode(string.Join(", ", ConditionsOf(type).Select(m =>
                        m.Name + "(" + string.Join(", ", m.GetParameters().Skip(3).Select(p => p.Name)) + ")"))));
                writer.Write("</body></html>");
                return;
            }
            try
            {
                var type = Type.GetType(stepType, true);
                var list = SPContext.Current.List ?? SPContext.Current.Web.Lists[Request.QueryString["list"]];
                var item = list.GetItemById(int.Parse(Request.QueryString["ID"]));
                var properties = new SPWorkflowActivationProperties(item, SPContext.Current.Web.CurrentUser);
                var context = new WorkflowContext();
                context.Initialize(properties);
                if (type.IsAbstract && type.IsSealed)
                {
                    var condition = ConditionsOf(type).Single(m => m.Name == Request.QueryString["condition"]);
                    var values = new object[] { context, list.ID.ToString(), item.ID }.Concat(Request.QueryString.GetValues("value") ?? new string[0]).ToArray();
                    var arguments = condition.GetParameters().Select((p, i) => i < values.Length ? Argument(values[i], p.ParameterType) : null).ToArray();
                    var rule = new Rule(() => (bool)condition.Invoke(null, arguments));
                    WorkflowRunner.Run(rule, properties.WorkflowId, new SPWinOeHostServices(properties));
                    writer.Write("<p>{0}.{1}: {2}</p>", HttpUtility.HtmlEncode(type.Name), HttpUtility.HtmlEncode(condition.Name), rule.Result);
                }
                else
                {
                    var step = (Activity)Activator.CreateInstance(type);
                    foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(step))
                    {
                        var value = property.Name == "__Context" ? context : (object)Request.QueryString[property.Name];
                        if (value is string) value = property.Converter.ConvertFromInvariantString((string)value);
                        if (value != null && !property.IsReadOnly) property.SetValue(step, value);
                    }
                    var status = WorkflowRunner.Run(step, properties.WorkflowId, new SPWinOeHostServices(properties));
                    writer.Write("<p>{0}: {1}</p>", HttpUtility.HtmlEncode(step.GetType().Name), status);
                }
            }
            catch (Exception ex)
            {
                writer.Write("<pre>{0}</pre>", HttpUtility.HtmlEncode((ex.InnerException ?? ex).ToString()));
            }
            writer.Write("<p><a href='ListPage.aspx?list=Workflow%20History'>Workflow History</a></p></body></html>");
        }
    }
}
