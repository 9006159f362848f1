/*
 * Extends the standard web HTTP behaviour so that server errors go only through ErrorHandler. Its
 * handler hook wipes whatever handlers are registered and installs one ErrorHandler. Binding
 * parameters are left to the base class.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Diagnostics.CodeAnalysis;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Services.Base
{
    class WebHttpBehaviourEx : WebHttpBehavior
    {
        /// <summary>
        /// This override replaces the base implementation instead of calling it, so the standard
        /// web error handler is never added by this path.
        /// </summary>
        protected override void AddServerErrorHandlers(System.ServiceModel.Description.ServiceEndpoint endpoint, System.ServiceModel.Dispatcher.EndpointDispatcher endpointDispatcher)
        {
            // remove any error handlers already registered first
            endpointDispatcher.ChannelDispatcher.ErrorHandlers.Clear();

            // Add the error handler to return structured error responses
            endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(new ErrorHandler());
        }

        public override void AddBindingParameters(ServiceEndpoint endpoint,
            BindingParameterCollection bindingParameters)
        {
            // Delegates unchanged to the base class.
            base.AddBindingParameters(endpoint, bindingParameters);
        }
    }
}
