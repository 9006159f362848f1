/*
 * Manages this product's license for one SharePoint server. It wraps SecureLicenseManager.Validate
 * and Deactivate and reads license XML stored in the server's property bag. Most public operations
 * validate their arguments, build a LicenseValidationRequestInfo with the server ID and
 * DisableCache set, add one flag for the operation (RegisterNow, ActivateCode, ActivateOnline or
 * OnlyOriginal), and call Validate. Status and time-limit queries trace failures and return a
 * fallback number. Register and the activation methods pass failures through
 * ExternalGenerateException, which turns a NoLicenseException into a plain Exception that carries
 * the merged validation messages. The class keeps no state beyond its key constants.
 */
namespace Prirador.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using ZaltaVex.Licensing.v3;
    using Microsoft.SharePoint.Administration;
    using Licensing.Helpers;

    /// <summary>
    /// Product key manager
    /// </summary>
    public static class ProductManager
    {
        #region Constants

        /// <summary>
        /// Keys shared by the dictionaries that Register reads and GetLicenceActivateInfo returns;
        /// "sn" on input is mapped to the "serialNumber" registration key.
        /// </summary>
        private const string SerialNumberKey = "sn";
        private const string MachineKey = "mc";
        private const string NameKey = "name";
        private const string OrganizationKey = "organization";
        private const string EmailKey = "email";
        private const string PrefixKey = "prefix";
        #endregion

        #region Public methods

        /// <summary>
        /// Returns the values of the first license in the XML that has a non-empty serial after
        /// decryption. The order is name, organization, serial, email, prefix, and
        /// GetLicenceActivateInfo reads them back by index in that order. Returns null when no
        /// license has a serial.
        /// </summary>
        private static List<string> GetInformationAboutLicense(string xml, string typeName)
        {
            // The context supplies the session key that DecryptLicense needs, so it must be built
            // before the loop.
            SecureLicenseContext context = GetCurrentContext(typeName);
            LicenseFile lf = new LicenseFile();
            lf.FromXmlString(xml);
            foreach (SecureLicense license in lf.Licenses)
            {
                // Each license is decrypted first because the serial and registration data are
                // read from it right after.
                DecryptLicense(license, context);
                if (!String.IsNullOrEmpty(license.SerialNumber))
                {
                    return new List<string> { license.RegistrationInfo[NameKey], license.RegistrationInfo[OrganizationKey], license.SerialNumber, license.RegistrationInfo[EmailKey], license.SerialNumberInfo.Prefix };
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the type by simple name among the executing assembly's types. SingleOrDefault
        /// gives null when none matches and throws InvalidOperationException when two types share
        /// the name.
        /// </summary>
        private static SecureLicenseContext GetCurrentContext(string typeName)
        {
            var currentAssembly = Assembly.GetExecutingAssembly();
            var types = currentAssembly.GetTypes();

            Type context = types.SingleOrDefault(t => t.Name == typeName);

            // StackTrace(1, false) skips this method's own frame and does not collect file or line
            // information.
            SecureLicenseContext secureLicenseContext = new SecureLicenseContext(null, context, null, new LicenseValidationRequestInfo(), new StackTrace(1, false));
            return secureLicenseContext;
        }

        /// <summary>
        /// Does nothing when the object is not a SecureLicense or the context has no session key.
        /// Otherwise it decrypts the context's license bytes and reloads the license with them, but
        /// only when the caller check passes and the license is still encrypted.
        /// </summary>
        private static void DecryptLicense(object lic, SecureLicenseContext context)
        {
            SecureLicense license = lic as SecureLicense;
            if ((license == null) || (context._sessionKey == null))
            {
                return;
            }
            if (Check.CheckCalledByThisAssembly() && license.IsStillEncrypted)
            {
                byte[] bytes = null;
                try
                {
                    using (RijndaelManaged algorithm = new RijndaelManaged())
                    {
                        // A 16-byte IV, matching Rijndael's default 128-bit block size.
                        algorithm.IV = new byte[0x10];
                        algorithm.Key = context._sessionKey;
                        bytes = algorithm.CreateDecryptor().TransformFinalBlock(context._license, 0, context._license.Length);
                    }
                    license.ReloadWithKey(bytes);
                }
                finally
                {
                    // The decrypted bytes are wiped in finally, so they are cleared even when
                    // ReloadWithKey throws. They stay null if decryption itself failed.
                    if (bytes != null)
                    {
                        Array.Clear(bytes, 0, bytes.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Validates with the cache disabled, so the stored license is read fresh on each call.
        /// </summary>
        private static object GetLicense(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }
            LicenseValidationRequestInfo info = new LicenseValidationRequestInfo
            {
                DisableCache = true,
                ServerId = serverID
            };
            return SecureLicenseManager.Validate(null, activatorType, info);
        }

        /// <summary>
        /// Same as GetLicense except that OnlyOriginal is set in the request.
        /// </summary>
        private static object GetOriginalLicense(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }
            LicenseValidationRequestInfo info = new LicenseValidationRequestInfo
            {
                OnlyOriginal = true,
                DisableCache = true,
                ServerId = serverID
            };
            return SecureLicenseManager.Validate(null, activatorType, info);
        }

        /// <summary>
        /// The property key depends on LicenseHelper.IsEnterprise(). RemoveLicenseFile instead
        /// picks its key from the activator type's name.
        /// </summary>
        private static string GetServerProperty(SPServer server)
        {
            string key = LicenseHelper.GenerateSPServerKey();
            if (LicenseHelper.IsEnterprise())
            {
                key = "PriradorSoftwareEnterpriseLicense";
            }
            if (!PersistedStorage.IsPropertyExist(server, key))
            {
                throw new Exception("In target server license not exist");
            }
            return server.Properties[key].ToString();
        }

        /// <summary>
        /// Compares against Guid.ToString(), which uses lowercase hex with hyphens, so serverID
        /// must be in that form. The whole farm is scanned and the last match is kept. If none
        /// matches, the method throws.
        /// </summary>
        private static SPServer GetServer(string serverID)
        {
            SPServer server = null;
            foreach (SPServer server2 in SPFarm.Local.Servers)
            {
                if (server2.Id.ToString() == serverID)
                {
                    server = server2;
                }
            }
            if (server == null)
            {
                throw new Exception("Target server not found");
            }
            return server;
        }

        private static void RemoveLicenseFile(string serverID, Type activatorType)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }
            // An activator type named exactly "ELicense" uses the fixed enterprise key; every
            // other type uses the generated per-server key.
            string key = string.Empty;
            if (activatorType.Name.Equals("ELicense"))
            {
                key = "PriradorSoftwareEnterpriseLicense";
            }
            else
            {
                key = LicenseHelper.GenerateSPServerKey();
            }
            SPServer server = GetServer(serverID);
            PersistedStorage.RemoveProperty(server, key);
        }

        /// <summary>
        /// Concatenates the messages of the records and their sub-records with no separator. A
        /// message already contained anywhere in the text built so far is skipped. For example,
        /// records "Expired" then "Expired" give "Expired" once.
        /// </summary>
        private static Exception GenerateException(NoLicenseException nEx)
        {
            StringBuilder msg = new StringBuilder();
            foreach (ValidationRecord r in nEx.ValidationRecords)
            {
                if (!msg.ToString().Contains(r.Message))
                {
                    msg.Append(r.Message);
                }
                foreach (ValidationRecord rec in r.SubRecords)
                {
                    if (!msg.ToString().Contains(rec.Message))
                    {
                        msg.Append(rec.Message);
                    }
                }
            }
            return new Exception(msg.ToString());
        }

        /// <summary>
        /// Writes the full exception to the trace before converting it. Exceptions that are not
        /// NoLicenseException are returned unchanged.
        /// </summary>
        private static Exception ExternalGenerateException(Exception ex)
        {
            PriradorTraceProvider.WriteTrace(ex.ToString());
            NoLicenseException exc = ex as NoLicenseException;
            if (exc != null)
            {
                return GenerateException(exc);
            }
            return ex;
        }

        /// <summary>
        /// Gets the status of the license. (0 - expired, 1 - trial, 2 - demo, 3 - registered, 4 - Activated)
        /// </summary>
        /// <param name="activatorType">Type of the activator.</param>
        /// <param name="serverID">The server ID.</param>
        /// <returns>0 - expired, 1 - trial, 2 - demo, 3 - registered , 4 - Activated</returns>
        public static int GetLicenseStatus(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }
            LicenseValidationRequestInfo secureLicenseValidationInfo = new LicenseValidationRequestInfo
            {
                DisableCache = true,
                ServerId = serverID
            };
            SecureLicense lic;
            try
            {
                lic = SecureLicenseManager.Validate(null, activatorType, secureLicenseValidationInfo) as SecureLicense;
            }
            catch (Exception ex)
            {
                // Any validation failure counts as status 0, the same as having no license.
                PriradorTraceProvider.WriteTrace(ex.Message);
                return 0;
            }
            if (lic == null)
            {
                return 0;
            }
            SecureLicense license = lic;
            // A license that is still encrypted reports 2, the same value as a non-trial license
            // that is not unlocked.
            if (license.IsStillEncrypted)
            {
                return 2;
            }
            if (!license.IsTrial)
            {
                // Non-trial: unlocked and activated gives 4, unlocked only gives 3, and not
                // unlocked gives 2.
                return license.IsUnlocked ? (license.IsActivated ? 4 : 3) : 2;
            }
            return 1;
        }

        public static int GetLicenseTimeLimit(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }
            // Stays -1 when validation fails, no license comes back, or the license has no time
            // monitor.
            int res = -1;
            LicenseValidationRequestInfo secureLicenseValidationInfo = new LicenseValidationRequestInfo
            {
                DisableCache = true,
                ServerId = serverID
            };
            SecureLicense lic = null;
            try
            {
                lic = SecureLicenseManager.Validate(null, activatorType, secureLicenseValidationInfo) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteTrace(ex.Message);
            }
            if (lic != null)
            {
                SecureLicense license = lic;
                TimeMonitor monitor = license.GetTimeMonitor();
                if (monitor != null)
                {
                    // The cast truncates toward zero, so 2.9 days remaining gives 2 and 0.5 days
                    // gives 0.
                    res = (int)monitor.TimeRemaining.TotalDays;
                }
            }
            return res;
        }

        public static void Deactivate(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }
            SecureLicense lic = null;
            try
            {
                // Lookup failures are swallowed so the method can fall back to removing the stored
                // property.
                lic = (SecureLicense)GetLicense(activatorType, serverID);
            }
            catch
            {
            }
            if (lic != null)
            {
                try
                {
                    // A failed deactivation is only traced. The license file is deleted afterwards
                    // either way.
                    SecureLicenseManager.Deactivate(lic, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteTrace("VLM: Deactivate failed " + ex.ToString());
                }
                lic.LicenseFile.Delete(false, true);
            }
            else
            {
                // With no license available, the method removes the stored license property from
                // the server instead.
                RemoveLicenseFile(serverID, activatorType);
            }
        }

        /// <summary>
        /// Sends registration to the server.
        /// </summary>
        /// <param name="activatorType">Type of the activator.</param>
        /// <param name="inputInfo">The input information.</param>
        /// <param name="serverID">The server ID.</param>
        /// <returns>True - license was registered.</returns>
        public static bool Register(Type activatorType, Dictionary<string, string> inputInfo, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }
            if (inputInfo == null)
            {
                throw new ArgumentNullException("inputInfo");
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }
            LicenseValidationRequestInfo secureLicenseValidationInfo = new LicenseValidationRequestInfo
            {
                ServerId = serverID,
                RegisterNow = true,
                DisableCache = true
            };
            // Only keys present in inputInfo are copied; missing ones are left unset in the
            // request.
            if (inputInfo.ContainsKey(NameKey))
            {
                secureLicenseValidationInfo.RegistrationInfo[NameKey] = inputInfo[NameKey];
            }
            if (inputInfo.ContainsKey(OrganizationKey))
            {
                secureLicenseValidationInfo.RegistrationInfo[OrganizationKey] = inputInfo[OrganizationKey];
            }
            if (inputInfo.ContainsKey(SerialNumberKey))
            {
                secureLicenseValidationInfo.RegistrationInfo["serialNumber"] = inputInfo[SerialNumberKey];
            }
            if (inputInfo.ContainsKey(EmailKey))
            {
                secureLicenseValidationInfo.RegistrationInfo[EmailKey] = inputInfo[EmailKey];
            }
            try
            {
                // Success means Validate returned any non-null license, whatever its state.
                return (SecureLicenseManager.Validate(null, activatorType, secureLicenseValidationInfo) != null);
            }
            catch (Exception ex)
            {
                throw ExternalGenerateException(ex);
            }
        }

        /// <summary>
        /// Activates license with code.
        /// </summary>
        /// <param name="activatorType">Type of the activator.</param>
        /// <param name="activateCode">The activate code.</param>
        /// <param name="serverID">The ServerID.</param>
        /// <returns>True - license was activated.</returns>
        public static bool ActivateByCode(Type activatorType, string activateCode, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }
            if (string.IsNullOrEmpty(activateCode))
            {
                throw new ArgumentNullException("activateCode");
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }
            LicenseValidationRequestInfo secureLicenseValidationInfo = new LicenseValidationRequestInfo
            {
                ServerId = serverID,
                ActivateCode = activateCode,
                DisableCache = true
            };
            try
            {
                SecureLicense valRes = SecureLicenseManager.Validate(null, activatorType, secureLicenseValidationInfo) as SecureLicense;
                // A null or trial result counts as failure. The exception thrown here is caught
                // just below and rethrown through ExternalGenerateException after being traced.
                if ((valRes == null) || valRes.IsTrial)
                {
                    throw new Exception("Activation failed");
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ExternalGenerateException(ex);
            }
        }

        /// <summary>
        /// Get the informations about license.
        /// </summary>
        /// <param name="serverID">The server identifier.</param>
        /// <param name="typeName">Name of the activator type.</param>
        /// <returns>Return a dictionary with the license.</returns>
        public static Dictionary<string, string> GetLicenceActivateInfo(string serverID, string typeName)
        {
            // Throws if the server or its stored license property is missing.
            Dictionary<string, string> info = new Dictionary<string, string>();
            SPServer server = GetServer(serverID);
            string xml = GetServerProperty(server);
            List<string> fullInfo = GetInformationAboutLicense(xml, typeName);
            info.Add(NameKey, fullInfo[0]);
            info.Add(OrganizationKey, fullInfo[1]);
            info.Add(SerialNumberKey, fullInfo[2]);
            info.Add(EmailKey, fullInfo[3]);
            info.Add(PrefixKey, fullInfo[4]);
            // The machine hash is computed for the target server, not for the machine running this
            // code.
            info.Add(MachineKey, new MachineProfile(server).Hash);
            return info;
        }

        /// <summary>
        /// Get a key access to the machine.
        /// </summary>
        /// <param name="serverID">The server identifier.</param>
        /// <returns>Key to access the machine.</returns>
        public static string GetMachineKey(string serverID)
        {
            var server = GetServer(serverID);
            var mashineKey = new MachineProfile(server).Hash;
            return mashineKey;
        }

        /// <summary>
        /// Activating service online
        /// </summary>
        /// <param name="activatorType">Type of the activator.</param>
        /// <param name="serverID">The server ID.</param>
        /// <returns>True - license was activated.</returns>
        public static bool ActivateOnline(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }
            LicenseValidationRequestInfo secureLicenseValidationInfo = new LicenseValidationRequestInfo
            {
                ServerId = serverID,
                ActivateOnline = true,
                DisableCache = true
            };
            try
            {
                // Same success rule as ActivateByCode: the result must be a non-trial
                // SecureLicense.
                SecureLicense valRes = SecureLicenseManager.Validate(null, activatorType, secureLicenseValidationInfo) as SecureLicense;
                if ((valRes == null) || valRes.IsTrial)
                {
                    throw new Exception("Activation failed");
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ExternalGenerateException(ex);
            }
        }

        /// <summary>
        /// Gets the license prefixes.
        /// </summary>
        /// <param name="typeName">Name of the activator type.</param>
        /// <returns>Licence prefixes</returns>
        public static List<string> GetLicensePrefixes(string typeName)
        {
            SecureLicenseContext context = GetCurrentContext(typeName);
            // The type is resolved by name a second time because the embedded license is looked up
            // by the type itself. With no such type the method throws NullReferenceException.
            Type activatorType = Assembly.GetExecutingAssembly()
                                         .GetTypes().SingleOrDefault(t => t.Name == typeName);

            if (activatorType == null)
                throw new NullReferenceException("GetLicensePrefixes: type null");

            LicenseFile lf = SecureLicenseManager.GetEmbeddedLicense(activatorType);
            List<string> js = new List<string>();
            foreach (SecureLicense license in lf.Licenses)
            {
                DecryptLicense(license, context);
                // Only licenses that can be unlocked by serial contribute a prefix, so the list
                // can be empty.
                if (license.CanUnlockBySerial)
                {
                    js.Add(license.SerialNumberInfo.Prefix);
                }
            }
            return js;
        }

        /// <summary>
        /// Gets the product version.
        /// </summary>
        /// <returns>Return current product version</returns>
        public static string GetProductVersion()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }

        /// <summary>
        /// Is the license support enterprise.
        /// </summary>
        /// <returns>True - license is support enterprise.</returns>
        public static bool IsSupportEnterprise()
        {
            // Always returns true.
            return true;
        }

        /// <summary>
        /// Is the license an enterprise license.
        /// </summary>
        /// <param name="activatorType">Type of the activator.</param>
        /// <param name="serverID">The server ID.</param>
        /// <returns>True - license is enterprise license.</returns>
        public static bool IsEnterpriseLicense(Type activatorType, string serverID)
        {
            // The result comes from LicenseHelper.IsEnterprise() alone; neither argument is read.
            return LicenseHelper.IsEnterprise();
        }

        /// <summary>
        /// Gets the activated original license name.
        /// </summary>
        /// <param name="activatorType">Type of the activator.</param>
        /// <param name="serverID">The server identifier.</param>
        /// <returns>Original activated license name</returns>
        public static string GetActivatedOriginalLicenseName(Type activatorType, string serverID)
        {
            // Argument checks happen inside GetOriginalLicense, which throws on a null type or an
            // empty server ID.
            SecureLicense license = GetOriginalLicense(activatorType, serverID) as SecureLicense;
            if (license == null)
            {
                return string.Empty;
            }
            // Returns the type name when the license is either activated or unlocked; otherwise
            // returns an empty string.
            if (license.IsActivated || license.IsUnlocked)
            {
                return license.Type;
            }
            return string.Empty;
        }

        /// <summary>
        /// Deactivates the original license.
        /// </summary>
        /// <param name="activatorType">Type of the activator.</param>
        /// <param name="serverID">The server ID.</param>
        public static void DeactivateOriginal(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }
            // Unlike Deactivate, exceptions from the lookup propagate to the caller here.
            SecureLicense lic = (SecureLicense)GetOriginalLicense(activatorType, serverID);
            if (lic != null)
            {
                try
                {
                    SecureLicenseManager.Deactivate(lic, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteTrace("VLM: DeactivateOriginal failed " + ex.ToString());
                }
                lic.LicenseFile.Delete(false, true);
            }
            else
            {
                RemoveLicenseFile(serverID, activatorType);
            }
        }
        #endregion

        /// <summary>
        /// Case-insensitive check of the two serial prefixes. A null serialKey throws
        /// NullReferenceException.
        /// </summary>
        private static bool IsPriradorOneLicense(string serialKey)
        {
            return serialKey.StartsWith("SENT-", StringComparison.InvariantCultureIgnoreCase) ||
                   serialKey.StartsWith("DENT-", StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
