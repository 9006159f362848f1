/*
 * Answers license-check requests: a GET with the CheckLicense command returns the result of a
 * VLicense check serialized by SerializeHelper.JSSerialize, and any other GET command gets an
 * empty response body.
 */
using System.Web;
using System.Web.SessionState;
using Prirador.KanbanTaskManager;
using Prirador.KanbanTaskManager.Api;
using Prirador.KanbanTaskManager.Helpers;
using System.Web.Caching;
using Microsoft.SharePoint;

internal class LicenseCheckHandler : ApiHandlerBase
{
    internal LicenseCheckHandler(System.Web.HttpContext context) : base(context)
    {
    }

    protected override void ProcessRequest()
    {
        var callback = Callback;

        // Methods other than GET and POST fall through without writing anything.
        switch (this.Method)
        {
            case HttpMethod.Get:
                {
                    GetCall(callback);
                }
                break;
            case HttpMethod.Post:
                {
                    PostCall(callback);
                }
                break;

        }
    }

    private void GetCall(string callback)
    {
        // Stays empty unless the command matches, so an unknown command still gets a response,
        // just one with no content.
        var answer = string.Empty;

        if (Command == LicenseStep.CheckLicense)
        {
            VLicense vLicense = new VLicense();
            answer = SerializeHelper.JSSerialize(vLicense.CheckLicense());
        }

        WriteResponse(answer);
    }

    private void PostCall(string callback)
    {

    }
}
