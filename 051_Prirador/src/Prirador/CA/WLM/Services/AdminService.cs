/*
 * Exposes one service operation that reports, through CentralAdminJob.IsExist, whether the
 * Subscription timer job exists; the attribute requires ASP.NET compatibility mode from the host.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.CA.WLM.Jobs;
using Prirador.CA.WLM.Services.Contracts;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Web;
using System.Web.UI;
using Prirador.CA.WLM.Helpers;
using Prirador.CA.WLM.Model;

namespace Prirador.CA.WLM.Services
{
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    public class AdminService : IAdminService
    {
        public bool IsTimerJobRunning()
        {
            // Checks existence only, not whether the job is enabled or currently executing.
            return CentralAdminJob.IsExist(EJobType.Subscription);
        }
    }
}
