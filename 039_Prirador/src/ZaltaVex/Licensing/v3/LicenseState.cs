/*
 * Holds the fields of one license record in memory: key, product name, user name, email,
 * activation code, machine id and signature, plus the valid, network, registered, upgradeable,
 * notices and locked flags. The properties read and write these fields directly, except
 * IsNetworkAllowed, whose getter also depends on LicenseXmlHelper.Ճ(). Reset clears the identity
 * strings and sets most flags back to their starting values. Reset leaves activationCode and
 * isLocked unchanged, so those keep whatever was last assigned.
 */
using System.Web.Configuration;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using System.Security.Permissions;
using System.Security;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// A mutable holder with no locking of its own, so callers that share one instance decide how
    /// reads and writes are ordered.
    /// </summary>
    internal sealed class LicenseState
    {
        private string licenseKey;
        private string productName;
        private string userName;
        private string emailAddress;
        private bool isValid;
        /// <summary>
        /// Reset does not clear this field, so an activation code assigned earlier survives a
        /// reset.
        /// </summary>
        private string activationCode;
        private bool isNetworkAllowed;
        private string machineId;
        private string signature;
        private bool isRegistered;
        private bool isUpgradeable;
        private bool showNotices;
        /// <summary>
        /// Reset does not touch this field, so it is false only until something sets it, and it
        /// then keeps that value across resets.
        /// </summary>
        private bool isLocked;

        /// <summary>
        /// Clears the key, email, user name, product name, machine id and signature to null, and
        /// sets the valid, upgradeable, registered and notices flags to true.
        /// </summary>
        public void Reset()
        {
            this.licenseKey = null;
            this.emailAddress = null;
            this.userName = null;
            this.productName = null;
            this.isValid = true;
            // The network flag starts as the inverse of LicenseXmlHelper.bu_ as read at the moment
            // Reset runs, so a later change to bu_ does not affect this field until the next
            // reset.
            this.isNetworkAllowed = !LicenseXmlHelper.bu_;
            this.isUpgradeable = true;
            this.isRegistered = true;
            this.showNotices = true;
            this.machineId = null;
            this.signature = null;
        }
        public string LicenseKey
        {
            get
            {
                return this.licenseKey;
            }
            set
            {
                this.licenseKey = value;
            }
        }
        public string ProductName
        {
            get
            {
                return this.productName;
            }
            set
            {
                this.productName = value;
            }
        }
        public string UserName
        {
            get
            {
                return this.userName;
            }
            set
            {
                this.userName = value;
            }
        }
        public string EmailAddress
        {
            get
            {
                return this.emailAddress;
            }
            set
            {
                this.emailAddress = value;
            }
        }
        public bool IsValid
        {
            get
            {
                return this.isValid;
            }
            set
            {
                this.isValid = value;
            }
        }
        public string ActivationCode
        {
            get
            {
                return this.activationCode;
            }
            set
            {
                this.activationCode = value;
            }
        }
        public bool IsNetworkAllowed
        {
            get
            {
                // Both conditions must hold. If the setter stored true but LicenseXmlHelper.Ճ()
                // returns false, the getter returns false, so reading back a value just written
                // can give a different result.
                return LicenseXmlHelper.Ճ() && this.isNetworkAllowed;
            }
            set
            {
                this.isNetworkAllowed = value;
            }
        }
        public string MachineId
        {
            get
            {
                return this.machineId;
            }
            set
            {
                this.machineId = value;
            }
        }
        public string Signature
        {
            get
            {
                return this.signature;
            }
            set
            {
                this.signature = value;
            }
        }
        public bool IsRegistered
        {
            get
            {
                return this.isRegistered;
            }
            set
            {
                this.isRegistered = value;
            }
        }
        public bool IsUpgradeable
        {
            get
            {
                return this.isUpgradeable;
            }
            set
            {
                this.isUpgradeable = value;
            }
        }
        public bool ShowNotices
        {
            get
            {
                return this.showNotices;
            }
            set
            {
                this.showNotices = value;
            }
        }
        public bool IsLocked
        {
            get
            {
                return this.isLocked;
            }
            set
            {
                this.isLocked = value;
            }
        }
    }
}
