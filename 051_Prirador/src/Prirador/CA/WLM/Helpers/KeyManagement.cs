using System;
using Microsoft.SharePoint.Administration;
using Prirador.LicenseManager;
using Rhino.Licensing;

namespace Prirador.CA.WLM.Helpers
{
    /// <summary>
    /// The ONE licence key of each farm server: the serial number its ONE licence (ELicense) was registered with.
    /// No copy holds it under any name; written from its callers (OneLicenseJob, SubscriptionJob, the products list).
    /// </summary>
    internal static class KeyManagement
    {
        /// <summary>Null when the server holds no ONE licence.</summary>
        internal static WLMKeyModel GetKey(SPServer server)
        {
            try
            {
                var info = ServiceProxy.ServiceGetLicenceActivateInfo(typeof(ELicense), server.Id.ToString());
                return info != null && !string.IsNullOrEmpty(info["sn"]) ? new WLMKeyModel { Key = info["sn"] } : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Fetches each keyed server's subscription from the licence server and stores it (SubscriptionManager).</summary>
        internal static void GetKeysFromLicensingServer()
        {
            foreach (SPServer server in SPFarm.Local.Servers)
            {
                WLMKeyModel key = GetKey(server);
                if (key != null)
                {
                    new SubscriptionManager(key.Key, server).TryGet(true);
                }
            }
        }
    }

    internal class WLMKeyModel
    {
        internal string Key { get; set; }
    }
}
