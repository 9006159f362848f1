/*
 * Wraps the licensing library's SecureLicenseManager for per-server tasks: status, remaining days,
 * registration, activation by code or online, deactivation, and reading registration details,
 * prefixes and the machine hash. Each validation call carries the server ID with caching disabled.
 * Stored license XML sits in an SPServer property whose key is the enterprise key or one from
 * LicenseHelper. Its entries are decrypted with a context built for a named type. Failures are
 * traced and then either mapped to a status value or rethrown, with NoLicenseException records
 * merged into one message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZaltaVex.Licensing.v3;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Diagnostics;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Diagnostics.Eventing.Reader;
using Prirador.CrossSiteLookup;
using Prirador.Licensing.Helpers;

namespace Prirador.Licensing
{
    /// <summary>
    /// Product manager class
    /// </summary> 
    public static class ProductManager
    {
        /// <summary>
        /// These are the keys of the dictionary GetLicenceActivateInfo returns. Register reads
        /// name, organization, email and sn from its input.
        /// </summary>
        private const string SerialNumberKey = "sn";
        private const string MachineKey = "mc";

        private const string NameKey = "name";
        private const string OrganizationKey = "organization";
        private const string EmailKey = "email";
        private const string PrefixKey = "prefix";

        /// <summary>
        /// Gets the information about license.
        /// </summary>
        /// <returns></returns>
        private static List<string> GetInformationAboutLicense(string xml, string typeName)
        {
            // Returns the first entry that has a serial number, as [name, organization, serial,
            // email, prefix], and GetLicenceActivateInfo reads that order by index. Each entry is
            // decrypted first so its serial can be read. Returns null when no entry has one.
            SecureLicenseContext currentContext = GetCurrentContext(typeName);
            LicenseFile file = new LicenseFile();
            file.FromXmlString(xml);

            foreach (SecureLicense o in file.Licenses)
            {
                DecryptLicense(o, currentContext);
                if (string.IsNullOrEmpty(o.SerialNumber))
                    continue;
                else
                    return new List<string>()
                    {
                       o.RegistrationInfo[NameKey], 
                       o.RegistrationInfo[OrganizationKey], 
                       o.SerialNumber, 
                       o.RegistrationInfo[EmailKey], 
                       o.SerialNumberInfo.Prefix
                    };
            }

            return null;
        }

        private static SecureLicenseContext GetCurrentContext(string typeName)
        {
            // SingleOrDefault gives null when no type has this simple name and throws
            // InvalidOperationException when several do. StackTrace(1) leaves out this method's
            // own frame.
            var type = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == typeName);
            return new SecureLicenseContext(validationRequestInfo: new LicenseValidationRequestInfo(), context: null, requestedType: type, appInstance: null, trace: new StackTrace(1));
        }

        private static void DecryptLicense(object lic, SecureLicenseContext context)
        {
            var license = lic as SecureLicense;
            // Anything but a SecureLicense, or a context with no session key, is returned from
            // unchanged.
            if (license == null || context._sessionKey == null) return;

            // Decryption runs only when Check.CheckCalledByThisAssembly passes and the license is
            // still encrypted.
            if (Check.CheckCalledByThisAssembly() && license.IsStillEncrypted)
            {
                byte[] array = null;
                try
                {
                    using (var managed = new RijndaelManaged())
                    {
                        // Rijndael decrypts the context's license bytes in one TransformFinalBlock
                        // call. It uses the context's session key and a 16-byte all-zero IV.
                        managed.IV = new byte[0x10];
                        managed.Key = context._sessionKey;
                        ICryptoTransform transform = managed.CreateDecryptor();
                        array = transform.TransformFinalBlock(context._license, 0, context._license.Length);

                    }
                    license.ReloadWithKey(array);
                }
                finally
                {
                    // The decrypted bytes are cleared in finally, so they are wiped even when
                    // ReloadWithKey throws.
                    if (array != null)
                    {
                        Array.Clear(array, 0, array.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the license.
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
            // Validation exceptions are not caught here, so they reach Deactivate.
            LicenseValidationRequestInfo requestInfo = new LicenseValidationRequestInfo();
            requestInfo.DisableCache = true;
            requestInfo.ServerId = serverID;
            return SecureLicenseManager.Validate(null, activatorType, requestInfo);
        }

        /// <summary>
        /// Gets the original license.
        /// </summary>
        /// <param name="activatorType">Type of the activator.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">activatorType</exception>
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
            LicenseValidationRequestInfo requestInfo = new LicenseValidationRequestInfo();
            // OnlyOriginal limits validation to the original license; the rest matches GetLicense.
            requestInfo.OnlyOriginal = true;
            requestInfo.DisableCache = true;
            requestInfo.ServerId = serverID;
            return SecureLicenseManager.Validate(null, activatorType, requestInfo);
        }

        private static string GetServerProperty(SPServer server)
        {
            // LicenseHelper supplies the key, and the fixed enterprise key replaces it when
            // LicenseHelper reports enterprise. A missing property throws instead of returning
            // null.
            string key = LicenseHelper.GenerateSPServerKey();
            if (LicenseHelper.IsEnterprise())
            {
                key = "PriradorSoftwareEnterpriseLicense";
            }
            if (PersistedStorage.IsPropertyExist(server, key))
            {
                return server.Properties[key].ToString();
            }
            throw new Exception("In target server license not exist");
        }

        private static SPServer GetServer(string serverID)
        {
            SPServer selectedServer = null;
            foreach (var server in SPFarm.Local.Servers)
            {
                // Guid.ToString() gives the lowercase hyphenated form, so serverID must use that
                // form. An uppercase GUID string matches nothing, and the method throws.
                if (server.Id.ToString() == serverID)
                {
                    selectedServer = server;
                }
            }

            if (selectedServer == null)
            {
                throw new Exception("Target server not found");
            }
            return selectedServer;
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
            var key = string.Empty;

            // Here the activator type name picks the key, with ELicense selecting the enterprise
            // key. GetServerProperty decides by LicenseHelper.IsEnterprise instead.
            var secureLicense = activatorType.Name.Equals("ELicense");
            if (secureLicense)
            {
                key = "PriradorSoftwareEnterpriseLicense";
            }
            else
            {
                key = LicenseHelper.GenerateSPServerKey();
            }
            // GetServer throws when no farm server has this ID, so nothing is removed in that
            // case.
            PersistedStorage.RemoveProperty(GetServer(serverID), key);
        }

        private static Exception GenerateException(NoLicenseException nEx)
        {
            StringBuilder message = new StringBuilder();
            // Joins the messages of each record and its direct sub-records with no separator,
            // skipping text already contained in the result. Example: "Expired" with sub-records
            // "Expired" and "Server mismatch" yields "ExpiredServer mismatch".
            foreach (ValidationRecord record in nEx.ValidationRecords)
            {
                if (!message.ToString().Contains(record.Message))
                {
                    message.Append(record.Message);
                }
                foreach (ValidationRecord sub in record.SubRecords)
                {
                    if (!message.ToString().Contains(sub.Message))
                    {
                        message.Append(sub.Message);
                    }
                }
            }
            return new Exception(message.ToString());
        }

        private static Exception ExternalGenerateException(Exception ex)
        {
            // Every exception is traced in full. Only a NoLicenseException is replaced; any other
            // comes back unchanged for the caller to throw.
            PriradorTraceProvider.WriteTrace(ex.ToString());
            NoLicenseException nLEx = ex as NoLicenseException;
            if (nLEx != null)
            {
                return GenerateException(nLEx);
            }
            return ex;
        }

        /// <summary>
        /// Gets the status of the license.
        /// </summary>
        /// <param name="activatorType">Current license type</param>
        /// <returns>
        ///     0 - Invalid license.
        ///     1 - Trial
        ///     2 - Locked
        ///     3 - Unlocked
        ///     4 - Activated
        /// </returns>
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
            // DisableCache makes each status query validate the stored license again instead of
            // reusing an earlier result.
            LicenseValidationRequestInfo requestInfo = new LicenseValidationRequestInfo();
            requestInfo.DisableCache = true;
            requestInfo.ServerId = serverID;
            SecureLicense lic;
            try
            {
                // The cast is inside the try, so a failed validation and a result that is not a
                // SecureLicense both trace the message and give status 0.
                lic = (SecureLicense)SecureLicenseManager.Validate(null, activatorType, requestInfo);
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteTrace(ex.Message);
                lic = null;
            }

            if (lic == null)
            {
                return 0;
            }
            else
            {
                SecureLicense license = lic as SecureLicense;
                // The checks run in order. A still-encrypted license gives 2 before trial is
                // tested, and a trial gives 1 whatever its unlock state. Otherwise unlocked and
                // activated gives 4, unlocked only gives 3, and locked gives 2.
                if (license.IsStillEncrypted)
                {
                    return 2;
                }

                if (!license.IsTrial)
                {
                    if (license.IsUnlocked)
                    {
                        if (license.IsActivated)
                        {
                            return 4;
                        }
                        return 3;
                    }
                    else
                    {
                        return 2;
                    }
                }
                else
                {
                    return 1;
                }
            }
        }

        /// <summary>
        /// Gets the time limit license.
        /// </summary>
        /// <param name="activatorType">Type of the activator.</param>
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

            int timeLimit = -1;
            LicenseValidationRequestInfo requestInfo = new LicenseValidationRequestInfo();
            requestInfo.DisableCache = true;
            requestInfo.ServerId = serverID;
            SecureLicense lic = null;

            try
            {
                lic = (SecureLicense)SecureLicenseManager.Validate(null, activatorType, requestInfo);
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteTrace(ex.Message);
            }
            if (lic != null)
            {
                // The result is whole days, truncated toward zero: 2.9 days remaining gives 2, and
                // under a day gives 0. It stays -1 when validation fails or returns null, or when
                // the license has no time monitor.
                TimeMonitor timeMonitor = lic.GetTimeMonitor();
                {
                    if (timeMonitor != null)
                    {
                        timeLimit = (int)timeMonitor.TimeRemaining.TotalDays;
                    }
                }
            }
            return timeLimit;
        }

        /// <summary>
        /// Deactivates the current license.
        /// </summary>
        /// <param name="activatorType">Type of the activator.</param>
        /// <exception cref="System.ArgumentNullException">activatorType</exception>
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
            // GetLicense does not catch, so a validation exception ends the call before anything
            // is removed.
            SecureLicense lic = (SecureLicense)GetLicense(activatorType, serverID);

            if (lic != null)
            {
                try
                {
                    // A failed library deactivation is only traced, and the license file is still
                    // deleted afterwards.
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
                // With no validated license, RemoveLicenseFile removes the stored server property
                // directly.
                RemoveLicenseFile(serverID, activatorType);
            }
        }

        /// <summary>
        /// Registers the specified input information.
        /// </summary>
        /// <param name="inputInfo">The input info.</param>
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

            LicenseValidationRequestInfo requestInfo = new LicenseValidationRequestInfo();
            // RegisterNow makes this validation register with the supplied details.
            requestInfo.ServerId = serverID;
            requestInfo.RegisterNow = true;
            requestInfo.DisableCache = true;
            // Only the keys present in the input are copied. The input key sn is stored under
            // serialNumber.
            if (inputInfo.ContainsKey(NameKey))
            {
                requestInfo.RegistrationInfo[NameKey] = inputInfo[NameKey];
            }
            if (inputInfo.ContainsKey(OrganizationKey))
            {
                requestInfo.RegistrationInfo[OrganizationKey] = inputInfo[OrganizationKey];
            }
            if (inputInfo.ContainsKey(SerialNumberKey))
            {
                requestInfo.RegistrationInfo["serialNumber"] = inputInfo[SerialNumberKey];
            }
            if (inputInfo.ContainsKey(EmailKey))
            {
                requestInfo.RegistrationInfo[EmailKey] = inputInfo[EmailKey];
            }
            try
            {
                object license = SecureLicenseManager.Validate(null, activatorType, requestInfo);
                // A null result means registration produced no license. Exceptions are traced, and
                // a NoLicenseException becomes a single-message exception.
                if (license == null)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ExternalGenerateException(ex);
            }
        }

        /// <summary>
        /// Activates the current license by code.
        /// </summary>
        /// <param name="activatorType">Type of the activator.</param>
        /// <param name="activateCode">The activate code.</param>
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
            LicenseValidationRequestInfo requestInfo = new LicenseValidationRequestInfo();
            requestInfo.ServerId = serverID;
            requestInfo.ActivateCode = activateCode;
            requestInfo.DisableCache = true;
            try
            {
                SecureLicense license = (SecureLicense)SecureLicenseManager.Validate(null, activatorType, requestInfo);
                // A trial result counts as failed activation. The exception thrown here is caught
                // just below, traced and rethrown unchanged, since it is not a NoLicenseException.
                if (license == null || license.IsTrial)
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
        /// Gets the licence activate info.
        /// </summary>
        public static Dictionary<string, string> GetLicenceActivateInfo(string serverID, string typeName)
        {
            Dictionary<string, string> info = new Dictionary<string, string>();
            // GetServer and GetServerProperty throw when the server or its stored license is
            // missing. The mc entry is the MachineProfile hash for that server.
            var server = GetServer(serverID);
            var xml = GetServerProperty(server);
            var list = GetInformationAboutLicense(xml, typeName);
            info.Add(NameKey, list[0]);
            info.Add(OrganizationKey, list[1]);
            info.Add(SerialNumberKey, list[2]);
            info.Add(EmailKey, list[3]);
            info.Add(PrefixKey, list[4]);
            info.Add(MachineKey, new ZaltaVex.Licensing.v3.MachineProfile(server).Hash);
            return info;
        }

        /// <summary>
        /// Gets the machine key.
        /// </summary>
        public static string GetMachineKey(string serverID)
        {
            var server = GetServer(serverID);
            // This is the same hash that GetLicenceActivateInfo stores under the mc key.
            return new ZaltaVex.Licensing.v3.MachineProfile(server).Hash;
        }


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
            LicenseValidationRequestInfo requestInfo = new LicenseValidationRequestInfo();
            requestInfo.ServerId = serverID;
            // ActivateOnline makes this validation perform an online activation; no activation
            // code is supplied.
            requestInfo.ActivateOnline = true;
            requestInfo.DisableCache = true;
            try
            {
                SecureLicense license = (SecureLicense)SecureLicenseManager.Validate(null, activatorType, requestInfo);
                // As in ActivateByCode, a null or trial license is reported as an Activation
                // failed exception.
                if (license == null || license.IsTrial)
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
        public static List<string> GetLicensePrefixes(string typeName)
        {

            // The type is looked up twice by the same rule. The context is built first, so an
            // unknown name throws the NullReferenceException below only after a context with no
            // requested type exists.
            SecureLicenseContext currentContext = GetCurrentContext(typeName);
            var type = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == typeName);
            if (type == null)
            {
                throw new NullReferenceException("GetLicensePrefixes: type null");
            }
            LicenseFile file = SecureLicenseManager.GetEmbeddedLicense(type);
            List<string> prefixList = new List<string>();

            // Each embedded license is decrypted before it is checked. Only licenses that can be
            // unlocked by a serial number add their prefix, in file order.
            foreach (SecureLicense sl in file.Licenses)
            {
                DecryptLicense(sl, currentContext);
                if (sl.CanUnlockBySerial)
                {
                    prefixList.Add(sl.SerialNumberInfo.Prefix);
                }
            }
            return prefixList;
        }

        /// <summary>
        /// Gets the product version.
        /// </summary>
        public static string GetProductVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // FileVersion comes from the version resource of the assembly file on disk. It is null
            // when that resource has no file version.
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            return fileVersionInfo.FileVersion;
        }

        public static bool IsSupportEnterprise()
        {
            // Returns true regardless of any license state.
            return true;
        }


        public static bool IsEnterpriseLicense(Type activatorType, string serverID)
        {
            return LicenseHelper.IsEnterprise();
        }

        public static string GetActivatedOriginalLicenseName(Type activatorType, string serverID)
        {
            // Argument checks and validation exceptions come from GetOriginalLicense. The license
            // type name is returned only for an activated or unlocked license; otherwise the
            // result is empty.
            SecureLicense swl = GetOriginalLicense(activatorType, serverID) as SecureLicense;
            if (swl == null)
            {
                return string.Empty;
            }
            else
            {
                if (swl.IsActivated || swl.IsUnlocked)
                {
                    return swl.Type;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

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
            // Follows the same steps as Deactivate, but on the original license. Library failures
            // are traced and the file is still deleted, and with no license the stored property is
            // removed.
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

    }
}
