/*
 * Exposes one WCF operation as a JSON HTTP GET at the relative URI IsTimerJobRunning, returning a
 * bool.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Prirador.CA.WLM.Services.Contracts
{
    [ServiceContract]
    public interface IAdminService
    {
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json, UriTemplate = "IsTimerJobRunning")]
        bool IsTimerJobRunning();
    }
}
