/*
 * Carries license state across the wire as a data contract: a message, activation, unlock and
 * trial flags, a Ticks count, and two texts that the web service fills from localized resources.
 */
using System.Runtime.Serialization;

namespace Prirador.SharePoint.PasswordExpiration.Dto
{
    [DataContract]
    public class LicenseDto
    {
        [DataMember(Name = "Message")]
        public string Message { get; set; }

        [DataMember(Name = "IsActivated")]
        public bool IsActivated { get; set; }

        [DataMember(Name = "IsUnlocked")]
        public bool IsUnlocked { get; set; }

        [DataMember(Name = "IsTrial")]
        public bool IsTrial { get; set; }

        [DataMember(Name = "Ticks")]
        public long Ticks { get; set; }

        /// <summary>
        /// GetLicense in the web service overwrites both About texts with localized strings after
        /// VLicense builds the object.
        /// </summary>
        [DataMember(Name = "AboutLicenseActivated")]
        public string AboutLicenseActivated { get; set; }

        [DataMember(Name = "AboutLicenseNotFound")]
        public string AboutLicenseNotFound { get; set; }
    }
}
