/*
 * Hosts a web service that keeps at most one base address per URI scheme and puts the custom error
 * behaviour on its first endpoint. The factory in this document creates it. Because the behaviour
 * is added in OnOpening after base.OnOpening has run, the endpoints already exist when index 0 is
 * read.
 */
using System;
using System.ServiceModel;
using Microsoft.SharePoint.Client.Services;
using System.ServiceModel.Web;
using System.ServiceModel.Description;
using System.ServiceModel.Activation;
using Microsoft.SharePoint;
using System.Diagnostics.CodeAnalysis;


namespace Prirador.SharePoint.Activities.v4.ServiceModel.Services.Base
{
    [ServiceFactoryUsingAuthSchemeInEndpointAddress]
    class MultipleHttpBindingServiceHost : MultipleBaseAddressWebServiceHost
    {
        public MultipleHttpBindingServiceHost(Type serviceType, params Uri[] baseAddresses)
            : base(serviceType, Utility.GetBaseAddressesWithUniqueScheme(baseAddresses))
        { }

        protected override void OnOpening()
        {
            base.OnOpening();

            var webHttp = new WebHttpBehaviourEx();
            // Only the first endpoint gets the behaviour, so that endpoint is the only one whose
            // errors go through ErrorHandler.
            Description.Endpoints[0].Behaviors.Add(webHttp);
        }
    }
}
