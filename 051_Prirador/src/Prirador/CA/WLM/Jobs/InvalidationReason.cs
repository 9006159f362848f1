/*
 * Names four reasons an invalidation can have. With default numbering the members run from 0 to 3,
 * so an unset value means DeactivatedFromServer.
 */
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Rhino.Licensing;
using Prirador.CA.WLM.Helpers;
using Prirador.Licensing;
using System.ServiceModel.Syndication;
using ZaltaVex.Licensing.v3;
using Prirador.Licensing.Helpers;
using Prirador.CA.WLM.Services.Contracts;
using Prirador.CA.WLM.Services;

namespace Prirador.CA.WLM.Jobs
{
    internal enum InvalidationReason
    {
        DeactivatedFromServer,
        ActivationOnOtherServer,
        InternetClockAdvanced,
        ServerAddIn
    }
}
