using System;

namespace Prirador.CA.WLM.Model
{
    /// <summary>
    /// One row of the subscription list, under the hidden names SubscriptionListProvisioning.AddItem reads (nothing
    /// decoded): product, server, serial number, expiry date and licence type. Utilities builds it (ProductLicenseInfo).
    /// </summary>
    internal class ʤ
    {
        internal string ɐ { get; set; }
        internal string ɑ { get; set; }
        internal string ɒ { get; set; }
        internal DateTime ɓ { get; set; }
        internal ʧ ɔ { get; set; }
    }

    /// <summary>The subscription's licence type: Regular, or else the ONE licence (ProductCloudTypeEnum).</summary>
    internal enum ʧ
    {
        PriradorOne,
        Regular
    }
}
