/*
 * Supplies the host for these services by overriding the SharePoint multiple-base-address factory
 * so that it builds a MultipleHttpBindingServiceHost. That host deduplicates base addresses and
 * adds the JSON error handling.
 */
using System;
using System.ServiceModel;
using Microsoft.SharePoint.Client.Services;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Services.Base
{
    [ServiceFactoryUsingAuthSchemeInEndpointAddress]
    public class ServiceHostFactory : MultipleBaseAddressBasicHttpBindingServiceHostFactory
    {
        protected override ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses)
        {
            var host = new MultipleHttpBindingServiceHost(serviceType, baseAddresses);
            return host;

        }
    }
}
