/*
 * Holds plain data contracts passed in and out of the web part's services. Each class has only
 * auto-properties or simple backing fields marked as data members, with no behaviour or shared
 * state. Values are set by whoever constructs or deserializes an instance. Where a DataMember
 * gives no Name, the serialized key is the property name, so renaming such a property changes the
 * wire format.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Prirador.SharePoint.AlertWebPart.Services
{
    /// <summary>
    /// Every member is a string with no default, so each stays null until a producer assigns it.
    /// Consumers must expect nulls for any entry left unfilled.
    /// </summary>
    [DataContract]
    public class ResourceDto
    {
        #region Resource

        [DataMember]
        public string CommunicationsList { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string NewSettings { get; set; }
        [DataMember]
        public string YouCanCheckSmtp { get; set; }
        [DataMember]
        public string FromEmail { get; set; }
        [DataMember]
        public string SmtpServer { get; set; }
        [DataMember]
        public string HostPort { get; set; }
        [DataMember]
        public string TestLetter { get; set; }
        [DataMember]
        public string To { get; set; }
        [DataMember]
        public string UseCredentials { get; set; }
        [DataMember]
        public string UserName { get; set; }
        [DataMember]
        public string Password { get; set; }
        [DataMember]
        public string UseSecurity { get; set; }
        [DataMember]
        public string UseStandardSPSettings { get; set; }
        [DataMember]
        public string Save { get; set; }
        [DataMember]
        public string Close { get; set; }
        [DataMember]
        public string SiteGroups { get; set; }
        [DataMember]
        public string SelectSiteGroupsHelp { get; set; }
        [DataMember]
        public string API_ID { get; set; }
        [DataMember]
        public string ClickatellGateway { get; set; }
        [DataMember]
        public string SystemPassword { get; set; }
        [DataMember]
        public string SystemID { get; set; }
        [DataMember]
        public string AddressRange { get; set; }
        [DataMember]
        public string SmsServerPort { get; set; }
        [DataMember]
        public string SmsServerHost { get; set; }
        [DataMember]
        public string ShowAllAlerts { get; set; }
        [DataMember]
        public string ExternalHostPathLabel { get; set; }
        [DataMember]
        public string ConnectionStringName { get; set; }
        [DataMember]
        public string CommunicationSettingsTitle { get; set; }
        [DataMember]
        public string CommunicationSettings { get; set; }
        [DataMember]
        public string DeleteWarning { get; set; }
        [DataMember]
        public string Confirm { get; set; }
        [DataMember]
        public string Reject { get; set; }
        [DataMember]
        public string RequiredErrorMessage { get; set; }
        [DataMember]
        public string EmailInvalidErrorMessage { get; set; }
        #endregion

    }

    [DataContract]
    public class AlertProperties
    {
        #region AlertProperties

        /// <summary>
        /// Starts as an empty list so code that constructs the object can add to it directly.
        /// DataContractSerializer does not run field initializers when deserializing, so after
        /// deserialization this holds whatever the payload had, and null if the member was absent.
        /// </summary>
        private List<string> _selectedSiteGroups = new List<string>();
        [DataMember]
        public List<string> SelectedSiteGroups
        {
            get { return _selectedSiteGroups; }
            // The setter accepts null, so readers cannot assume the list is non-null.
            set { _selectedSiteGroups = value; }
        }
        [DataMember]
        public bool ShowAllAlerts { get; set; }
        [DataMember]
        public string ExternalHostPath { get; set; }
        [DataMember]
        public string ConnectionString { get; set; }
        /// <summary>
        /// Unlike SelectedSiteGroups, this list has no initial value and stays null until assigned.
        /// </summary>
        [DataMember]
        public List<CommunicationsListDataContract> CommunicationsList { get; set; }

        #endregion
    }

    /// <summary>
    /// Setters are internal, so only code in this assembly can fill these values, while the
    /// serializer can still read and write them.
    /// </summary>
    [DataContract]
    public class ProductInfoDto
    {
        #region ProductInfoDto

        /// <summary>
        /// Explicit lowercase names pin the wire keys, so they stay fixed even if a property is
        /// renamed.
        /// </summary>
        [DataMember(Name = "name")]
        public string name { get; internal set; }
        [DataMember(Name = "version")]
        public string version { get; internal set; }
        [DataMember(Name = "productVersion")]
        public string productVersion { get; internal set; }
        [DataMember(Name = "copyright")]
        public string copyright { get; internal set; }

        #endregion
    }

    /// <summary>
    /// License state arrives as three independent flags plus text fields. Nothing here keeps the
    /// flags consistent, so a consumer must handle any combination of them.
    /// </summary>
    [DataContract]
    public class LicenseDto
    {
        #region LicenseDto

        [DataMember(Name = "Message")]
        public string Message { get; set; }
        [DataMember(Name = "IsActivated")]
        public bool IsActivated { get; set; }
        [DataMember(Name = "IsUnlocked")]
        public bool IsUnlocked { get; set; }
        [DataMember(Name = "IsTrial")]
        public bool IsTrial { get; set; }
        /// <summary>
        /// Carried as a raw long with no conversion in this class; its meaning belongs to the code
        /// that sets and reads it.
        /// </summary>
        [DataMember(Name = "Ticks")]
        public long Ticks { get; set; }
        [DataMember(Name = "AboutLicenseActivated")]
        public string AboutLicenseActivated { get; set; }
        [DataMember(Name = "AboutLicenseNotFound")]
        public string AboutLicenseNotFound { get; set; }

        /// <summary>
        /// Serialized like the other flags; nothing in this class reads or derives it.
        /// </summary>
        [DataMember(Name = "Validate")]
        public bool Validate { get; set; }

        #endregion
    }

    [DataContract]
    public class UserDto
    {
        #region UserDto

        [DataMember(Name = "Name")]
        public string Name { get; set; }
        [DataMember(Name = "HasExtendPermission")]
        public bool HasExtendPermission { get; set; }
        #endregion
    }

    /// <summary>
    /// Carries every setting for a test send in one object. Value-type members default when the
    /// payload omits them: ServerPort becomes 0 and each bool becomes false.
    /// </summary>
    [DataContract]
    public class TestLetterDto
    {
        #region TestLetterDto

        [DataMember(Name = "TestTo")]
        public string TestTo { get; set; }
        [DataMember(Name = "ServerPort")]
        public int ServerPort { get; set; }
        [DataMember(Name = "ServerHost")]
        public string ServerHost { get; set; }
        [DataMember(Name = "UseSecurity")]
        public bool UseSecurity { get; set; }
        [DataMember(Name = "UseCredentials")]
        public bool UseCredentials { get; set; }
        [DataMember(Name = "UserLogin")]
        public string UserLogin { get; set; }
        [DataMember(Name = "UserPassword")]
        public string UserPassword { get; set; }
        [DataMember(Name = "FromContact")]
        public string FromContact { get; set; }
        [DataMember(Name = "UseDefaultOutgoing")]
        public bool UseDefaultOutgoing { get; set; }

        #endregion
    }

    /// <summary>
    /// Result defaults to false and Message to null, so a reply missing either member deserializes
    /// to those values.
    /// </summary>
    [DataContract]
    public class TestLetterResult
    {
        #region TestLetterResult

        [DataMember(Name = "Message")]
        public string Message { get; set; }
        [DataMember(Name = "Result")]
        public bool Result { get; set; }

        #endregion
    }
}
