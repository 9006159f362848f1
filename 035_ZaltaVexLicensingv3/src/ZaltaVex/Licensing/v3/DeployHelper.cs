using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.SharePoint.Administration;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// The machine code of a SharePoint server, which Rhino.Licensing's SubscriptionManager sends
    /// with a subscription request. No copy holds it under any name (DeployHelper, MachineIdentity,
    /// ServerLicenseInfo, MachineCodeProvider ...); written from its callers: a hash of the farm's
    /// and the server's ids, so it is unique to the server.
    /// </summary>
    public sealed class DeployHelper
    {
        private readonly SPServer _server;

        public DeployHelper(SPServer server)
        {
            _server = server;
        }

        public string MachineCode
        {
            get
            {
                string ids = (SPFarm.Local != null ? SPFarm.Local.Id.ToString("N") : string.Empty) + _server.Id.ToString("N");
                using (SHA1 sha = SHA1.Create())
                {
                    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(ids))).Replace("-", string.Empty);
                }
            }
        }
    }
}
