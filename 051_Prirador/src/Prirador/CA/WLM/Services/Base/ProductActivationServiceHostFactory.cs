/*
 * Supplies the custom host to WCF activation and filters base addresses so at most one remains for
 * each scheme.
 */
using Microsoft.SharePoint.Client.Services;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Prirador.CA.WLM.Services.Base
{
    [ServiceFactoryUsingAuthSchemeInEndpointAddress]
    public class ServiceHostFactory : MultipleBaseAddressBasicHttpBindingServiceHostFactory
    {
        protected override ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses)
        {
            return new ProductActivationServiceHost(serviceType, baseAddresses);
        }
    }

    public static class Utility
    {
        public static Uri[] GetBaseAddressesWithUniqueScheme(Uri[] baseAddresses)
        {
            // Keyed by scheme, so later URIs with a scheme already seen are dropped; two http
            // addresses and one https address leave the first http one and the https one.
            Dictionary<string, Uri> tmp = new Dictionary<string, Uri>();

            for (int i = 0; i < baseAddresses.Length; ++i)
            {
                var uri = baseAddresses[i];
                if (false == tmp.ContainsKey(uri.Scheme))
                {
                    tmp.Add(uri.Scheme, uri);
                }
            }

            // The array is sized to the number of distinct schemes; an empty input gives an empty
            // array.
            var addresses = new Uri[tmp.Values.Count];

            int index = 0;
            foreach (var uri in tmp.Values)
            {
                addresses[index++] = uri;
            }

            return addresses;
        }
    }
}
