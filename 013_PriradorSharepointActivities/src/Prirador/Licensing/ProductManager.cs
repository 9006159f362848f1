/*
 * Wraps the licensing library's DeployLicenseProvider to register, activate, query and deactivate
 * product licenses for one farm server, whose Id string is used as the license CacheID. Most
 * public methods build a LicenseRequirements with ValidateApprovedList set, call Validate, and
 * interpret the returned SecureLicense. Activation failures are traced and rethrown through
 * HandleActivationError. License XML stored in a server property is read back by GetAppKey.
 * ReadLicenceActivateInfo then decodes that XML using a LicenseActivator built from a type found
 * by name through reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ZaltaVex.Licensing.v3;
using Prirador.Licensing.Helpers;
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing
{
    public static class ProductManager
    {
        /// <summary>
        /// These values match the dictionary keys returned by GetLicenceActivateInfo and read by
        /// Register. The methods write the same literal strings instead of using these constants,
        /// so both must change together.
        /// </summary>
        private const string propertySerialNumber = "sn";

        private const string propertyMachineKey = "mc";

        private const string propertyName = "name";

        private const string propertyOrganization = "organization";

        private const string propertyEmail = "email";

        private const string propertyPrefix = "prefix";

        /// <summary>
        /// Returns a five-item list, in a fixed order, for the first license whose serial number is
        /// non-empty after unprotecting: name, organization, serial number, email, prefix.
        /// GetLicenceActivateInfo reads the list by these positions. Returns null when no license
        /// has a serial number.
        /// </summary>
        private static List<string> ReadLicenceActivateInfo(string licenseXml, string typeName)
        {
            LicenseActivator activator = CreateActivator(typeName);
            LicenseFile file = new LicenseFile();
            file.LoadXml(licenseXml);
            foreach (SecureLicense license in file.Licenses)
            {
                UnprotectLicense(license, activator);
                if (!string.IsNullOrEmpty(license.SerialNumber))
                {
                    var info = new List<string>();
                    info.Add(license.RegistrationInfo["name"]);
                    info.Add(license.RegistrationInfo["organization"]);
                    info.Add(license.SerialNumber);
                    info.Add(license.RegistrationInfo["email"]);
                    info.Add(license.SerialNumberInfo.Prefix);
                    return info;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the type by simple name in this assembly. SingleOrDefault gives null when nothing
        /// matches and throws when two types share the name. The StackTrace skips this method's own
        /// frame.
        /// </summary>
        private static LicenseActivator CreateActivator(string typeName)
        {
            Type type = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == typeName);
            return new LicenseActivator(null, type, null, new LicenseRequirements(), new StackTrace(1, false));
        }

        /// <summary>
        /// Changes the license only when the activator has a protection key, LicenseValidator
        /// reports licensed, and the license is already activated. ProtectedData is decrypted with
        /// ProtectionKey using Rijndael. The plaintext buffer is cleared in finally, even if
        /// ApplyActivationData throws.
        /// </summary>
        private static void UnprotectLicense(object license, LicenseActivator activator)
        {
            SecureLicense secureLicense = license as SecureLicense;
            if (secureLicense == null || activator.ProtectionKey == null)
                return;
            if (LicenseValidator.IsLicensed() && secureLicense.IsActivated)
            {
                byte[] data = null;
                try
                {
                    using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
                    {
                        rijndaelManaged.IV = new byte[16];
                        rijndaelManaged.Key = activator.ProtectionKey;
                        data = rijndaelManaged.CreateDecryptor().TransformFinalBlock(activator.ProtectedData, 0, activator.ProtectedData.Length);
                    }
                    secureLicense.ApplyActivationData(data);
                }
                finally
                {
                    if (data != null)
                        Array.Clear(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// Validates with only the approved-list check, keyed to the server through CacheID.
        /// Deactivate relies on it.
        /// </summary>
        private static object Validate(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");
            LicenseRequirements licenseRequirement = new LicenseRequirements()
            {
                ValidateApprovedList = true,
                CacheID = serverID
            };
            return DeployLicenseProvider.Validate(null, activatorType, licenseRequirement);
        }

        /// <summary>
        /// Same as Validate but also sets ValidatePermittedApp. The "original" license methods rely
        /// on it.
        /// </summary>
        private static object GetOriginalLicense(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");
            LicenseRequirements licenseRequirement = new LicenseRequirements()
            {
                ValidatePermittedApp = true,
                ValidateApprovedList = true,
                CacheID = serverID
            };
            return DeployLicenseProvider.Validate(null, activatorType, licenseRequirement);
        }

        /// <summary>
        /// The property name comes from Server.GetLicenseKeyName, or is the fixed enterprise name
        /// when Server.IsEnterpriseLicense is true. The stored value is the license XML that
        /// ReadLicenceActivateInfo parses. A server without that property throws.
        /// </summary>
        private static string GetAppKey(SPServer server)
        {
            string str = Server.GetLicenseKeyName();
            if (Server.IsEnterpriseLicense())
                str = "PriradorSoftwareEnterpriseLicense";
            if (PersistedStorage.IsPropertyExist(server, str))
                return server.Properties[str].ToString();
            throw new Exception("In target server license not exist");
        }

        /// <summary>
        /// Compares each farm server's Id, in default Guid string form (lowercase, hyphenated),
        /// with appID, so the argument must use that format. Throws when no server matches.
        /// </summary>
        private static SPServer GetTargetServer(string appID)
        {
            SPServer item = null;
            
            foreach (SPServer srv in SPFarm.Local.Servers)
            {
                if (srv.Id.ToString() == appID)
                    item = srv;
            }
            if (item == null)
                throw new Exception("Target server not found");
            return item;
        }

        /// <summary>
        /// Unlike GetAppKey, this picks the enterprise property name by the activator type being
        /// named ELicense, not by Server.IsEnterpriseLicense.
        /// </summary>
        private static void RemovePropertiesFromServer(string serverID, Type activatorType)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");
            string name = string.Empty;
            if (activatorType.Name.Equals("ELicense"))
                name = "PriradorSoftwareEnterpriseLicense";
            else
                name = Server.GetLicenseKeyName();
            SPServer s = GetTargetServer(serverID);
            PersistedStorage.RemoveProperty(s, name);
        }

        /// <summary>
        /// Joins the messages of the records and their direct sub-records without separators. Any
        /// message already contained in the text so far is skipped. For example, records "A" and
        /// "A" with a sub-record "B" give "AB".
        /// </summary>
        private static Exception HandleNoLicenseException(NoLicenseException noLicEx)
        {
            StringBuilder exInfo = new StringBuilder();
            foreach (ValidationRecord errorRecord in noLicEx.ValidationRecords)
            {
                if (!exInfo.ToString().Contains(errorRecord.Message))
                    exInfo.Append(errorRecord.Message);
                foreach (ValidationRecord innerError in errorRecord.SubRecords)
                {
                    if (!exInfo.ToString().Contains(innerError.Message))
                        exInfo.Append(innerError.Message);
                }
            }
            return new Exception(exInfo.ToString());
        }

        /// <summary>
        /// Always traces the full exception first. Only a NoLicenseException is replaced by the
        /// joined message; any other exception is returned unchanged for the caller to rethrow.
        /// </summary>
        private static Exception HandleActivationError(Exception ex)
        {
            PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
            NoLicenseException noLicEx = ex as NoLicenseException;
            if (noLicEx != null)
                return HandleNoLicenseException(noLicEx);
            return ex;
        }

        /// <summary>
        /// Returns 0 when validation throws or gives null, and 2 when the license is activated.
        /// Otherwise it returns 1 if activation is still required; if not, 2 when untimed, 3 when
        /// time-limited and unexpired, 4 when expired. IsActivated is checked first, so an
        /// activated time-limited license gives 2.
        /// </summary>
        public static int GetLicenseStatus(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");
            LicenseRequirements licenseRequirement = new LicenseRequirements()
            {
                ValidateApprovedList = true,
                CacheID = serverID
            };
            SecureLicense license;
            try
            {
                license = DeployLicenseProvider.Validate(null, activatorType, licenseRequirement);
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
                return 0;
            }
            if (license == null)
                return 0;
            if (license.IsActivated)
                return 2;
            if (!license.RequiresActivation)
            {
                if (license.IsTimeLimited)
                {
                    if (license.IsExpired)
                        return 4;
                    return 3;
                }
                return 2;
            }
            return 1;
        }

        /// <summary>
        /// Returns -1 when validation fails or the license has no time limit. Otherwise it returns
        /// the limit's duration truncated to whole days, e.g. 29.75 days gives 29. Validation
        /// errors are traced, not thrown.
        /// </summary>
        public static int GetLicenseTimeLimit(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");
            int days = -1;
            LicenseRequirements licenseRequirement = new LicenseRequirements()
            {
                ValidateApprovedList = true,
                CacheID = serverID
            };
            SecureLicense license = null;
            try
            {
                license = DeployLicenseProvider.Validate(null, activatorType, licenseRequirement);
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }
            if (license != null)
            {
                LicenseTimeLimit timeLimit = license.GetTimeLimit();
                if (timeLimit != null)
                    days = (int)timeLimit.Duration.TotalDays;
            }
            return days;
        }

        /// <summary>
        /// If a license is found, it is released (a failed release is only traced) and then removed
        /// from its owning file either way. If none is found, the stored license property is
        /// deleted from the target server instead.
        /// </summary>
        public static void Deactivate(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");
            SecureLicense license = (SecureLicense)Validate(activatorType, serverID);
            if (license != null)
            {
                try
                {
                    DeployLicenseProvider.ReleaseLicense(license, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteLicensingTrace("VLM: Deactivate failed " + ex.ToString());
                }
                license.OwnerFile.Remove(false, true);
            }
            else
                RemovePropertiesFromServer(serverID, activatorType);
        }

        /// <summary>
        /// Copies only the values present in inputInfo and maps key "sn" to the library's
        /// "serialNumber". Returns true when the provider returns a license and false when it
        /// returns null; errors pass through HandleActivationError.
        /// </summary>
        public static bool Register(Type activatorType, Dictionary<string, string> inputInfo, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (inputInfo == null)
                throw new ArgumentNullException("inputInfo");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");
            LicenseRequirements licenseRequirement = new LicenseRequirements()
            {
                CacheID = serverID,
                UserInteractive = true,
                ValidateApprovedList = true
            };
            if (inputInfo.ContainsKey("name"))
                licenseRequirement.RegistrationValues["name"] = inputInfo["name"];
            if (inputInfo.ContainsKey("organization"))
                licenseRequirement.RegistrationValues["organization"] = inputInfo["organization"];
            if (inputInfo.ContainsKey("sn"))
                licenseRequirement.RegistrationValues["serialNumber"] = inputInfo["sn"];
            if (inputInfo.ContainsKey("email"))
                licenseRequirement.RegistrationValues["email"] = inputInfo["email"];
            try
            {
                return DeployLicenseProvider.Validate(null, activatorType, licenseRequirement) != null;
            }
            catch (Exception ex)
            {
                throw HandleActivationError(ex);
            }
        }

        /// <summary>
        /// A returned license that still requires activation counts as failure. The resulting
        /// "Activation failed" exception is also traced by HandleActivationError before it is
        /// rethrown.
        /// </summary>
        public static bool ActivateByCode(Type activatorType, string activateCode, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(activateCode))
                throw new ArgumentNullException("activateCode");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");
            LicenseRequirements licenseRequirement = new LicenseRequirements()
            {
                CacheID = serverID,
                ActivateCode = activateCode,
                ValidateApprovedList = true
            };
            try
            {
                SecureLicense secureLicense = DeployLicenseProvider.Validate(null, activatorType, licenseRequirement);
                if (secureLicense == null || secureLicense.RequiresActivation)
                    throw new Exception("Activation failed");
                return true;
            }
            catch (Exception ex)
            {
                throw HandleActivationError(ex);
            }
        }

        /// <summary>
        /// Builds the result by position from ReadLicenceActivateInfo's list, so the order there
        /// and the indexes here must stay in step. Adds the server's machine key under "mc".
        /// </summary>
        public static Dictionary<string, string> GetLicenceActivateInfo(string serverID, string typeName)
        {
            Dictionary<string, string> info = new Dictionary<string, string>();
            SPServer s = GetTargetServer(serverID);
            string keyValue = GetAppKey(s);
            List<string> givenInfo = ReadLicenceActivateInfo(keyValue, typeName);
            info.Add("name", givenInfo[0]);
            info.Add("organization", givenInfo[1]);
            info.Add("sn", givenInfo[2]);
            info.Add("email", givenInfo[3]);
            info.Add("prefix", givenInfo[4]);
            info.Add("mc", new ServerMachineKey(s).Value);
            return info;
        }

        public static string GetMachineKey(string serverID)
        {
            SPServer s = GetTargetServer(serverID);
            return new ServerMachineKey(s).Value;
        }

        /// <summary>
        /// Uses the same success rule as ActivateByCode, but sets UsingServer instead of supplying
        /// an activation code.
        /// </summary>
        public static bool ActivateOnline(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");
            LicenseRequirements licenseRequirement = new LicenseRequirements()
            {
                CacheID = serverID,
                UsingServer = true,
                ValidateApprovedList = true
            };
            try
            {
                SecureLicense secureLicense = DeployLicenseProvider.Validate(null, activatorType, licenseRequirement);
                if (secureLicense == null || secureLicense.RequiresActivation)
                    throw new Exception("Activation failed");
                return true;
            }
            catch (Exception ex)
            {
                throw HandleActivationError(ex);
            }
        }

        /// <summary>
        /// Collects the serial-number prefixes of each valid license in the provider's file for the
        /// named type, unprotecting each license first. A missing type throws
        /// NullReferenceException with a message.
        /// </summary>
        public static List<string> GetLicensePrefixes(string typeName)
        {
            LicenseActivator evaluatedLicenseType = CreateActivator(typeName);
            Type activatorType = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == typeName);
            if (activatorType == null)
                throw new NullReferenceException("GetLicensePrefixes: type null");
            LicenseFile file = DeployLicenseProvider.GetLicenseFile(activatorType);
            var prefixList = new List<string>();
            foreach (SecureLicense license in file.Licenses)
            {
                UnprotectLicense(license, evaluatedLicenseType);
                if (license.IsValid)
                    prefixList.Add(license.SerialNumberInfo.Prefix);
            }
            return prefixList;
        }

        /// <summary>
        /// Returns the file version of this assembly's file on disk, which is not its
        /// AssemblyVersion.
        /// </summary>
        public static string GetProductVersion()
        {
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(executingAssembly.Location);
            return versionInfo.FileVersion;
        }

        public static bool IsSupportEnterprise()
        {
            return true;
        }

        /// <summary>
        /// Ignores both parameters.
        /// </summary>
        public static bool IsEnterpriseLicense(Type activatorType, string serverID)
        {
            return Server.IsEnterpriseLicense();
        }

        /// <summary>
        /// Returns the name only when the license is expired or time-limited. A missing license, or
        /// one that is neither, gives an empty string.
        /// </summary>
        public static string GetActivatedOriginalLicenseName(Type activatorType, string serverID)
        {
            SecureLicense license =
GetOriginalLicense(activatorType, serverID) as SecureLicense;
            if (license == null)
                return string.Empty;
            if (license.IsExpired || license.IsTimeLimited)
                return license.LicenseName;
            return string.Empty;
        }

        /// <summary>
        /// Works like Deactivate, but finds the license through GetOriginalLicense, which also
        /// checks the permitted app.
        /// </summary>
        public static void DeactivateOriginal(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");
            SecureLicense license = (SecureLicense)GetOriginalLicense(activatorType, serverID);
            if (license != null)
            {
                try
                {
                    DeployLicenseProvider.ReleaseLicense(license, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteLicensingTrace("VLM: DeactivateOriginal failed " + ex.ToString());
                }
                license.OwnerFile.Remove(false, true);
            }
            else
                RemovePropertiesFromServer(serverID, activatorType);
        }
    }
}
