/*
 * Turns any exception thrown by a service operation into a JSON error response for web callers.
 * ProvideFault builds a ServiceFault with the message and stack trace cut short, sends it with
 * HTTP 500 and writes the full exception to the trace. HandleError marks every error as handled.
 */
namespace Prirador.SharePoint.Activities.v4.ServiceModel.Services.Base
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel.Web;
    using System.Net;
    using Prirador.SharePoint.Activities.v4.Helper;

    using System.Runtime.Serialization.Json;

    internal class ErrorHandler : IErrorHandler
    {

        #region IErrorHandler Members

        /// <summary>
        /// Enables error-related processing and returns a value that indicates whether the dispatcher aborts the session and the instance context in certain cases.
        /// </summary>
        public bool HandleError(System.Exception error)
        {
            // Returning true for every exception tells the dispatcher the error is handled, so it
            // does not abort the session or instance context.
            return true;
        }

        public void ProvideFault(System.Exception ex, MessageVersion version, ref Message message)
        {
            // A text longer than 256 characters keeps only its first 255. A 300-character message
            // becomes 255, while one of exactly 256 is kept whole here and the StackTrace setter
            // then trims it to 254.
            ServiceFault serviceFault = new ServiceFault
            {
                Message = ex.Message.Length > 256 ? ex.Message.Substring(0, 255) : ex.Message,
                StackTrace = ex.StackTrace.Length > 256 ? ex.StackTrace.Substring(0, 255) : ex.StackTrace
            };

            // MessageVersion.None with an empty action gives a bare message with no SOAP envelope,
            // and its body is written by the JSON data contract serializer.
            message = System.ServiceModel.Channels.Message.CreateMessage(MessageVersion.None, string.Empty, serviceFault, new DataContractJsonSerializer(serviceFault.GetType()));
            var bodyFormat = new WebBodyFormatMessageProperty(WebContentFormat.Json);
            // Without this property the web encoder would not know to emit the body as JSON.
            message.Properties.Add(WebBodyFormatMessageProperty.Name, bodyFormat);

            WebOperationContext.Current.OutgoingResponse.ContentType = "application/json";
            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
            // Only the trace gets the full exception text; the client sees the shortened fields.
            TraceProvider.WriteTrace(ex.ToString());
        }

        #endregion
    }
}
