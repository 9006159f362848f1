using System;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;


namespace Prirador.SharePoint.AlertsReceivers
{
    /// <summary>
    /// Farm-wide persisted object holding the account domain, user and password, stored under the
    /// name in KeyName.
    /// </summary>
    public class PriradorAlertSettings : SPPersistedObject
    {
        // Name of our custom persisted object
        public const string KeyName = "PriradorAlertSettings";

        // Some properties we want to be persisted
        // SPPersistedObject can store multiple types (named ‘Persisted') as long as they are serializable
        [Persisted]
        public string Domain;
        [Persisted]
        public string User;
        [Persisted]
        public string Password;

        // Required as SPFarm calls this to retrieve our persisted object
        public PriradorAlertSettings()
        {

        }

        /// <summary>
        /// Stored under the same name as KeyName, so code looking the object up by that name finds
        /// this one.
        /// </summary>
        public PriradorAlertSettings(SPPersistedObject parent, Guid guid)
            : base("PriradorAlertSettings", parent, guid)
        {

        }

        /// <summary>
        /// Returning true lets callers without farm admin rights save this object.
        /// </summary>
        protected override bool HasAdditionalUpdateAccess()
        {
            return true;
        }
    }
}
