/*
 * Picks one base address per URI scheme from a list of addresses. The first address seen for each
 * scheme is kept, and later addresses with the same scheme are dropped.
 */
using System;
using System.Collections.Generic;


namespace Prirador.SharePoint.Activities.v4.ServiceModel.Services.Base
{
    public static class Utility
    {
        public static Uri[] GetBaseAddressesWithUniqueScheme(Uri[] baseAddresses)
        {
            var dictionary = new Dictionary<string, Uri>();
            for (int i = 0; i < baseAddresses.Length; i++)
            {
                var uri = baseAddresses[i];
                if (!dictionary.ContainsKey(uri.Scheme))
                {
                    dictionary.Add(uri.Scheme, uri);
                }
            }

            // The result array is sized from the dictionary, so it holds exactly one entry per
            // distinct scheme.
            var uris = new Uri[dictionary.Values.Count];
            var index = 0;
            foreach (var baseAddressForProtocol in dictionary.Values)
            {
                uris[index++] = baseAddressForProtocol;
            }
            return uris;
        }
    }
}
