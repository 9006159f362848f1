/*
 * Answers resource API requests. ExecuteAction reads the request body once and dispatches on the
 * HTTP verb. For GET, HandleGet maps the c query parameter to one result, serializes it and writes
 * it with the base class's WriteResponse. Any exception thrown along this path is caught by the
 * base class's Connect and turned into a Fault response.
 */
using System.Web;
using Prirador.ResourceManager.Helpers;
using Prirador.ResourceManager.Model;

namespace Prirador.ResourceManager.Api
{
    internal class ActionHandler : ApiHandlerBase
    {
        internal ActionHandler(HttpContext context)
            : base(context)
        {
        }

        protected override void ExecuteAction()
        {
            // Disposing the reader that reads the body also disposes the request's input stream,
            // so the body is read here once and then passed to the verb handler.
            string body = RequestBody;
            switch (Verb)
            {
                case HttpMethod.Get:
                    HandleGet(body);
                    return;
                case HttpMethod.Post:
                    HandlePost(body);
                    return;
                default:
                    // Verbs other than GET and POST return without writing any response body.
                    return;
            }
        }

        private void HandleGet(string body)
        {
            // The text stays empty when Operation is None, so a missing or unknown c value still
            // gets an empty JSON-typed response.
            string text = string.Empty;
            switch (Operation)
            {
                case ApiOperation.ResourceText:
                    {
                        // The key comes straight from the query string; a request without it
                        // passes null to GetTaskManagerString.
                        string value = CultureHelper.GetTaskManagerString(QueryString["key"]);
                        text = SerializeHelper.Serialize<ResourceText>(new ResourceText() { Value = value });
                        break;
                    }
                case ApiOperation.CheckLicense:
                    VLicense vli = new VLicense();
                    // The license status is serialized with JSSerialize, while the other two
                    // results use Serialize.
                    text = SerializeHelper.JSSerialize<LicenseStatus>(vli.CheckLicense());
                    break;
                case ApiOperation.RegionalSetting:
                    text = SerializeHelper.Serialize<RegionalSetting>(new RegionalSetting() { cultureName =CultureHelper.NeutralCulture.Name, UICulture = CultureHelper.GetLcid() });
                    break;
            }
            WriteResponse(text);
        }

        private void HandlePost(string body)
        {
        }
    }
}
