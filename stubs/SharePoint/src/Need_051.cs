// Stand-in for the SharePoint members that part 051 (the licence manager in Central Administration) calls and the
// other stand-in files lack. In memory. Not SharePoint.
namespace Microsoft.SharePoint.Administration
{
    public partial class SPJobDefinition
    {
        public virtual string Description { get { return string.Empty; } }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public partial class LayoutsPageBase
    {
        protected virtual bool RequireSiteAdministrator { get { return false; } }
    }
}

namespace Microsoft.SharePoint.Client.Services
{
    /// <summary>Marks a service host factory whose endpoints carry the authentication scheme in their address.</summary>
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed partial class ServiceFactoryUsingAuthSchemeInEndpointAddressAttribute : System.Attribute { }
}

namespace Microsoft.SharePoint.Administration
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public enum SPServerRole { Invalid = 0, WebFrontEnd = 1, Application = 2, SingleServer = 3 }
    public enum SPObjectStatus { Online = 0, Disabled = 1, Offline = 2, Unprovisioning = 3, Provisioning = 4, Upgrading = 5 }
    public enum SPSolutionOperationResult { NoOperationPerformed = 0, DeploymentSucceeded = 1, DeploymentFailedFileCopy = 2, DeploymentFailedFeatureInstall = 3, DeploymentFailedCallout = 6, RetractionSucceeded = 10 }

    public partial class SPServer
    {
        private List<SPServiceInstance> serviceInstances;

        /// <summary>The host's one server does everything.</summary>
        public SPServerRole Role { get { return SPServerRole.SingleServer; } }

        /// <summary>The services it runs: the web front end of the web applications.</summary>
        public List<SPServiceInstance> ServiceInstances { get { return serviceInstances ?? (serviceInstances = new List<SPServiceInstance> { new SPWebServiceInstance { Server = this } }); } }
    }

    public partial class SPServiceInstance
    {
        public SPObjectStatus Status { get; set; }
    }

    public partial class SPWebServiceInstance : SPServiceInstance
    {
        public string TypeName { get { return "Microsoft SharePoint Foundation Web Application"; } }
    }

    /// <summary>A deployed solution (.wsp), with the outcome of its last deployment.</summary>
    public partial class SPSolution : SPPersistedObject
    {
        public SPSolution(string name) : base(name, SPFarm.Local) { }
        public SPSolutionOperationResult LastOperationResult { get; set; }
        public DateTime LastOperationEndTime { get; set; }
    }

    public partial class SPSolutionCollection
    {
        public SPSolution this[string name] { get { return this.OfType<SPSolution>().FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); } }
    }

    public partial class SPRunningJob
    {
        public SPJobDefinition JobDefinition { get; set; }
    }

    public partial class SPWebApplication
    {
        /// <summary>Jobs running at this moment. The host runs a job to its end when asked (RunNow), so none stays running between calls.</summary>
        public List<SPRunningJob> RunningJobs { get; } = new List<SPRunningJob>();
    }
}

namespace Microsoft.SharePoint
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    public partial class SPList
    {
        public bool AllowDeletion { get; set; } = true;
        public bool ReadOnlyUI { get; set; }
    }

    public partial class SPFieldCalculated
    {
        public string Formula { get; set; }
    }

    public partial class SPField
    {
        public void ParseAndSetValue(SPListItem item, string value) { item[InternalName] = value; }
    }

    public static partial class SPViewFieldsExtensions
    {
        public static void Delete(this List<string> viewFields, string internalName) { viewFields.Remove(internalName); }
        public static void Add(this List<string> viewFields, SPField field) { viewFields.Add(field.InternalName); }
    }

    public partial class SPWeb
    {
        public bool UserIsSiteAdmin { get { return CurrentUser != null && CurrentUser.IsSiteAdmin; } }

        /// <summary>Runs a batch of list commands (Method elements: SetList, ID, Cmd); here the Delete command.</summary>
        public string ProcessBatchData(string batchXml)
        {
            foreach (var method in XElement.Parse(batchXml).Elements("Method"))
            {
                var vars = method.Elements("SetVar").ToDictionary(v => (string)v.Attribute("Name"), v => v.Value);
                if (vars["Cmd"] == "Delete")
                    Lists[new Guid(method.Element("SetList").Value)].GetItemById(int.Parse(vars["ID"])).Delete();
            }
            return "<Results/>";
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    using System.Collections.Specialized;
    using System.Web;

    public static partial class SPUtility
    {
        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context, string queryString)
        {
            return Redirect(string.IsNullOrEmpty(queryString) ? url : url + (url.Contains("?") ? "&" : "?") + queryString, flags, context);
        }

        /// <summary>Sends the mail the headers describe (to, subject) through the web application's outgoing mail server.</summary>
        public static bool SendEmail(SPWeb web, StringDictionary messageHeaders, string messageBody)
        {
            return SendEmail(web, false, false, messageHeaders["to"], messageHeaders["subject"], messageBody);
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>A web part that renders the script or markup it holds.</summary>
    public partial class ScriptEditorWebPart : WebPart
    {
        public string Content { get; set; }
    }
}
