/*
 * Hosts the activation service with one base address per URI scheme and adds
 * ProductActivationWebHttpBehavior to its first endpoint while opening. Also defines ServiceFault,
 * the JSON shape of errors returned by ActivationErrorHandler.
 */
using Microsoft.SharePoint.Client.Services;
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;

namespace Prirador.CA.WLM.Services.Base
{
    [ServiceFactoryUsingAuthSchemeInEndpointAddress]
    class ProductActivationServiceHost : MultipleBaseAddressWebServiceHost
    {
        public ProductActivationServiceHost(Type serviceType, params Uri[] baseAddresses) : base(serviceType, Utility.GetBaseAddressesWithUniqueScheme(baseAddresses)) { }

        protected override void OnOpening()
        {
            base.OnOpening();
            // Runs after base.OnOpening and needs at least one endpoint at that point, or the
            // index throws.
            this.Description.Endpoints[0].Behaviors.Add(new ProductActivationWebHttpBehavior());
        }
    }

    [DataContract]
    public class ServiceFault
    {
        /// <summary>
        /// Starts empty, so a fault whose stack trace is never set serializes an empty string.
        /// </summary>
        private string _stackTrace = string.Empty;

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public string StackTrace
        {
            get { return _stackTrace; }
            set
            {
                if (value != null && value.Length > 255)
                {
                    value = value.Substring(0, 254);
                }

                _stackTrace = value;
            }
        }
    }
}
