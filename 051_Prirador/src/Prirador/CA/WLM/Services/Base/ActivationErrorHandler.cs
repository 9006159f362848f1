/*
 * Turns service exceptions into JSON replies. ProvideFault replaces the fault message with a
 * ServiceFault holding the exception's message and stack trace and marks it for JSON output. It
 * also sets HTTP 500 and writes the exception to the licensing trace.
 */
using System;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Web;
using Prirador.Licensing.Helpers;

namespace Prirador.CA.WLM.Services.Base
{
    class ActivationErrorHandler : System.ServiceModel.Dispatcher.IErrorHandler
    {
        public bool HandleError(Exception error)
        {
            // Returning true tells WCF the error is handled, so the session and instance context
            // are not aborted.
            return true;
        }

        public void ProvideFault(Exception ex, MessageVersion version, ref Message message)
        {
            var error = new ServiceFault
            {
                Message = ex.Message,
                StackTrace = ex.StackTrace
            };

            // MessageVersion.None gives a bare body without a SOAP envelope, as plain HTTP clients
            // expect.
            message = Message.CreateMessage(MessageVersion.None, "", error, new DataContractJsonSerializer(error.GetType()));

            var bodyFormat = new WebBodyFormatMessageProperty(WebContentFormat.Json);
            message.Properties.Add(WebBodyFormatMessageProperty.Name, bodyFormat);

            WebOperationContext.Current.OutgoingResponse.ContentType = "application/json";
            WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.InternalServerError;

            PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
        }
    }
}
