/*
 * Adjusts the standard web HTTP behavior so the endpoint's dispatcher uses only
 * ActivationErrorHandler, giving JSON ServiceFault replies instead of the default error handling.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Prirador.CA.WLM.Services.Base
{
    class ProductActivationWebHttpBehavior : WebHttpBehavior
    {
        protected override void AddServerErrorHandlers(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            // Clearing first removes any handlers already registered, leaving
            // ActivationErrorHandler as the only one.
            endpointDispatcher.ChannelDispatcher.ErrorHandlers.Clear();
            endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(
                new ActivationErrorHandler());
        }

        public override void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
            base.AddBindingParameters(endpoint, bindingParameters);
        }
    }
}
