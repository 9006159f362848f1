/*
 * Web.config modifier that registers this assembly's activity namespace as an authorized workflow
 * compiler type for a web application, then saves the configuration; OwnerModif returns the
 * namespace string as the owner value.
 */
using System.Reflection;
using Microsoft.SharePoint.Administration;

namespace Prirador.Sharepoint.Activities.Install
{
    public class SPDActivityReciever : WebConfigModifier
    {
        protected override void AddConfigurationToWebConfig(SPWebApplication app)
        {
            // The full assembly name, including version and public key token, is both the node's
            // lookup key and the Assembly attribute.
            var fullname = Assembly.GetExecutingAssembly().GetName().FullName;

            AddNodeValue(
                string.Format("authorizedType[@Assembly='{0}']", fullname),
                "configuration/System.Workflow.ComponentModel.WorkflowCompiler/authorizedTypes/targetFx",
                string.Format(
                    "<authorizedType Assembly=\"{0}\" Namespace=\"Prirador.Sharepoint.Activities\" TypeName=\"*\" Authorized=\"True\" />",
                    fullname));
            SaveWebConfig(app);
        }

        protected override string OwnerModif
        {
            get
            {
                return "Prirador.Sharepoint.Activities";
            }
        }
    }
}
