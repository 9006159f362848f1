/*
 * Wraps the licensing library's SecureLicenseManager for one SharePoint farm server at a time.
 * Public methods build a LicenseValidationRequestInfo for a server id with caching disabled, then
 * read the returned SecureLicense's flags to report status, register, activate or deactivate.
 * Stored license XML is found through an SPServer property named by LicenseHelper, or by a fixed
 * enterprise name. That XML is unlocked with a session key from a SecureLicenseContext, which is
 * built for a type found by name in this assembly. Library exceptions are traced, and
 * NoLicenseExceptions are rewritten into one exception that holds their validation messages.
 */
using ZaltaVex.Licensing.v3;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;
using Prirador.Licensing.Helpers;
using System.Reflection;
using System;
using Microsoft.SharePoint.Administration;
using System.Xml;
using System.Security.Cryptography;
using System.Text;

namespace Prirador.Licensing
{
    /// <summary>
    /// Interface to provide manager PriradorLicenseManager
    /// </summary>
    public static class ProductManager
    {
        /// <summary>
        /// These keys are shared by the input of Register and the output of GetLicenceActivateInfo;
        /// Register hands the serial number to the library under a different key.
        /// </summary>
        const string SerialNumberKey = "sn";
        const string MachineKey = "mc";
        const string NameKey = "name";
        const string OrganizationKey = "organization";
        const string EmailKey = "email";
        const string PrefixKey = "prefix";

        /// <summary>
        /// Get info from SPServer object in xml format
        /// </summary>
        /// <param name="xml">Xml with SPServer info</param>
        /// <param name="typeName">Product name type</param>
        /// <returns>Parsed info from SPServer xml</returns>
        static List<string> GetInformationAboutLicense(string xml, string typeName)
        {
            // The xml is a whole license file. Its licenses are unlocked in order, and the first
            // one with a serial number gives name, organization, serial, email and prefix in that
            // order, which GetLicenceActivateInfo reads by index. Null is returned when no license
            // has a serial.
            SecureLicenseContext context = GetCurrentContext(typeName);

            LicenseFile file = new LicenseFile();
            file.FromXmlString(xml);

            foreach (SecureLicense lisens in file.Licenses)
            {
                DecryptLicense(lisens, context);
                if (!String.IsNullOrEmpty(lisens.SerialNumber))
                {
                    return new List<string>() { lisens.RegistrationInfo[ProductManager.NameKey], lisens.RegistrationInfo[ProductManager.OrganizationKey], lisens.SerialNumber, lisens.RegistrationInfo[ProductManager.EmailKey], lisens.SerialNumberInfo.Prefix };
                }
            }
            return null;
        }

        private static SecureLicenseContext GetCurrentContext(string typeName) {
            // SingleOrDefault gives null when no type in this assembly has that simple name and
            // throws when several do; StackTrace(1) leaves this method's own frame out of the
            // trace.
            var currenttype = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == typeName);
            return new SecureLicenseContext(null, currenttype, null, new LicenseValidationRequestInfo(), new StackTrace(1));
        }

        /// <summary>
        /// Unlocks a locked license, if needed and possible.
        /// </summary>
        /// <param name="lic">License for unlock</param>
        /// <param name="context">Secure License Context</param>
        private static void DecryptLicense(object lic, SecureLicenseContext context) {
            // Nothing happens for a non-license object, a context without a session key, a failed
            // calling-assembly check, or a license that is no longer encrypted.
            SecureLicense license = lic as SecureLicense;
            if (license == null || context._sessionKey == null)
                return;
            if (ZaltaVex.Licensing.v3.Check.CheckCalledByThisAssembly()) {
                if (license.IsStillEncrypted) {
                    byte[] plain = null;
                    try {
                        // Rijndael with a 16-byte zero IV and the context's session key decrypts
                        // the context's license bytes, not bytes held by the license object; the
                        // plain result is then used to reload the license.
                        using (var key = new RijndaelManaged()) {
                            key.IV = new byte[16];
                            key.Key = context._sessionKey;
                            plain = key.CreateDecryptor().TransformFinalBlock(context._license, 0, context._license.Length);
                        }
                        license.ReloadWithKey(plain);
                    } finally {
                        // The decrypted bytes are cleared in finally, so they are wiped whether
                        // ReloadWithKey succeeds or throws.
                        if (plain != null) {
                            Array.Clear(plain, 0, plain.Length);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// GetLicense from target server
        /// </summary>
        /// <param name="activatorType">Type of activator</param>
        /// <param name="serverID">Target server id</param>
        /// <returns>License from farm</returns>
        private static object GetLicense(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            if (String.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }

            LicenseValidationRequestInfo rinfo = new LicenseValidationRequestInfo() { DisableCache = true, ServerId = serverID };

            // The cast throws InvalidCastException if Validate returns some other non-null type;
            // validation exceptions are not caught and reach the caller.
            SecureLicense license = (SecureLicense)SecureLicenseManager.Validate(null, activatorType, rinfo);

            return license;
        }

        /// <summary>
        /// GetOriginalLicense from target server
        /// </summary>
        /// <param name="activatorType">Type of activator</param>
        /// <param name="serverID">Target server id</param>
        /// <returns>License from farm</returns>
        private static object GetOriginalLicense(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            if (String.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }

            // OnlyOriginal is the one difference from GetLicense's request. The result is returned
            // uncast, so each caller chooses between a checked cast and as.
            LicenseValidationRequestInfo rinfo = new LicenseValidationRequestInfo() { OnlyOriginal = true, DisableCache = true, ServerId = serverID };

            object license = SecureLicenseManager.Validate(null, activatorType, rinfo);

            return license;
        }

        /// <summary>
        /// Get server property for target server
        /// </summary>
        /// <param name="server">Target server</param>
        /// <returns>server key</returns>
        private static string GetServerProperty(SPServer server)
        {
            // The property name is the generated per-server key, or the fixed enterprise name when
            // LicenseHelper reports enterprise. The property's value is the license-file XML that
            // GetInformationAboutLicense parses, and its absence throws.
            string serverPrpoerty = LicenseHelper.GenerateSPServerKey();

            if (LicenseHelper.IsEnterprise())
            {
                serverPrpoerty = "TorbeRelEnterpriseLicense";
            }

            if (PersistedStorage.IsPropertyExist(server, serverPrpoerty))
            {
                return server.Properties[serverPrpoerty].ToString();
            }

            throw new Exception("In target server license not exist");
        }

        /// <summary>
        /// Get SPserver for target server
        /// </summary>
        /// <param name="serverID">Target server key</param>
        /// <returns>SPServer</returns>
        private static SPServer GetServer(string serverID)
        {
            SPServer newServer = null;
            // Each farm server is matched on the string form of its Guid Id, so serverID must use
            // Guid.ToString's default lowercase, hyphenated form. When nothing matches, an
            // exception is thrown, so callers never get null.
            foreach (SPServer server in SPFarm.Local.Servers)
            {
                if (server.Id.ToString() == serverID)
                {
                    newServer = server;
                }
            }

            if (newServer == null)
            {
                throw new Exception("Target server not found");
            }
            return newServer;
        }

        /// <summary>
        /// Remove license file
        /// </summary>
        /// <param name="serverID">Target server id</param>
        /// <param name="activatorType">Type of activator</param>
        private static void RemoveLicenseFile(string serverID, Type activatorType)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            if (String.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }

            string propertyName = string.Empty;
            // The property to remove is chosen by the activator's simple type name: ELicense maps
            // to the fixed enterprise property and any other type maps to the generated per-server
            // key. GetServer throws first if the id matches no farm server.
            if (activatorType.Name.Equals("ELicense"))
            {
                propertyName = "TorbeRelEnterpriseLicense";
            }
            else
            {
                propertyName = LicenseHelper.GenerateSPServerKey();
            }
            PersistedStorage.RemoveProperty(GetServer(serverID), propertyName);
        }

        /// <summary>
        /// Private help method. Generate exeption with licensing error message. From External license library.
        /// </summary>
        /// <param name="nEx">Exception</param>
        /// <returns>Exception with License Validation Record message</returns>
        private static Exception GenerateException(NoLicenseException nEx)
        {
            // Messages are joined without separators, and each is skipped if its text already
            // occurs anywhere in what has been built. A message that is a substring of an earlier
            // one is therefore dropped too; for example, a record "Expired" with sub-record
            // "Expired" gives just "Expired".
            StringBuilder message = new StringBuilder();
            foreach (ValidationRecord record in nEx.ValidationRecords)
            {
                if (!message.ToString().Contains(record.Message))
                {
                    message.Append(record.Message);
                }

                foreach (ValidationRecord subRecord in record.SubRecords)
                {
                    if (!message.ToString().Contains(subRecord.Message))
                    {
                        message.Append(subRecord.Message);
                    }
                }
            }
            return new Exception(message.ToString());
        }

        static Exception ExternalGenerateException(Exception ex) {
            // The full exception text, stack trace included, goes to the trace log. Only a
            // NoLicenseException is replaced; any other exception comes back unchanged for the
            // caller to rethrow.
            PriradorTraceProvider.WriteTrace(ex.ToString());
            NoLicenseException nEx = ex as NoLicenseException;
            if (nEx != null)
            {
                return GenerateException(nEx);
            }
            return ex;
        }

        #region public methods

        /// <summary>
        /// GetLicenseStatus
        /// </summary>
        /// <param name="activatorType">Type of activator</param>
        /// <param name="serverID">Target server id</param>
        /// <returns>License status</returns>
        public static int GetLicenseStatus(Type activatorType, string serverID)
        {
            // 0 - license activator failed                          
            // 1 - license is Trial                                  
            // 2 - license is Full but not Activated                 
            // 3 - license is Full (is Unlocked by serial but not Activated)
            // 4 - license is Full and Activated    
            
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            if (String.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }

            LicenseValidationRequestInfo rinfo = new LicenseValidationRequestInfo() { DisableCache = true, ServerId = serverID };

            SecureLicense license = null;

            // Any validation exception is traced and reported as 0, the same code as a null
            // license.
            try {
               license = (SecureLicense)SecureLicenseManager.Validate(null, activatorType, rinfo);
            } catch (Exception ex) {
                PriradorTraceProvider.WriteTrace(ex.Message);
                return 0;
            }

            if (license == null)
            {
                return 0;
            }

            // The order of checks matters: an encrypted license is 2 before the trial flag is
            // read, an unlocked license that is not activated gives 3, and a license that is
            // neither trial nor unlocked falls through to 2.
            if (license.IsStillEncrypted)
            {
                return 2; // undecrypted license
            }

            if (license.IsTrial)
            {
                    return 1;
            }

            if (license.IsUnlocked)
            {
                if (license.IsActivated)
                {
                    return 4;
                }
                else
                {
                    return 3;
                }
            }

            return 2; 
        }


        /// <summary>
        /// GetLicenseTimeLimit
        /// </summary>
        /// <param name="activatorType">Type of activator</param>
        /// <param name="serverID">Serverid</param>
        /// <returns>Remaining attempts</returns>
        public static int GetLicenseTimeLimit(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            if (String.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }

            // The result stays -1 when validation throws, returns null, or the license has no time
            // monitor. Otherwise it is the remaining time in whole days truncated toward zero, so
            // 2.9 days gives 2.
            int licenseTimeLimit = -1;
            LicenseValidationRequestInfo rinfo = new LicenseValidationRequestInfo() { DisableCache = true, ServerId = serverID }; 
            SecureLicense license = null;

            try
            {
                license = (SecureLicense)SecureLicenseManager.Validate(null, activatorType, rinfo);
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteTrace(ex.Message);
            }

            if (license != null)
            {
                TimeMonitor tmo = license.GetTimeMonitor();

                if (tmo != null)
                {
                    licenseTimeLimit = (int)tmo.TimeRemaining.TotalDays;
                }
            }

            return licenseTimeLimit;
        }

        /// <summary>
        /// Deactivate license
        /// </summary>
        /// <param name="activatorType">Type of activator</param>
        /// <param name="serverID">Target server key</param>
        public static void Deactivate(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            if (String.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }

            // GetLicense runs outside the try, so its argument and validation exceptions reach the
            // caller; only a failure of the library's Deactivate call is traced and swallowed.
            SecureLicense license = (SecureLicense)GetLicense(activatorType, serverID);

            if (license != null)
            {
                try
                {
                    SecureLicenseManager.Deactivate(license, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteTrace("VLM: Deactivate failed " + ex.ToString());
                }
                // The license file is deleted even after a failed deactivation. When no license
                // came back, the stored server property is removed directly instead.
                license.LicenseFile.Delete(false, true);
            }
            else
            {
                RemoveLicenseFile(serverID, activatorType);
            }
        }

        /// <summary>
        /// Registrate for target server
        /// </summary>
        /// <param name="activatorType">Type of activator license</param>
        /// <param name="inputInfo">Input registration information</param>
        /// <param name="serverID">Target server key</param>
        /// <returns>Registration License Status</returns>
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
            if (String.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }

            LicenseValidationRequestInfo rinfo = new LicenseValidationRequestInfo() { ServerId = serverID, RegisterNow = true, DisableCache = true };

            // Only keys present in inputInfo are copied to the request, and the serial number
            // moves from "sn" to the library's "serialNumber" key.
            if (inputInfo.ContainsKey(ProductManager.NameKey))
            {
                rinfo.RegistrationInfo[ProductManager.NameKey] = inputInfo[ProductManager.NameKey];
            }
            if (inputInfo.ContainsKey(ProductManager.OrganizationKey))
            {
                rinfo.RegistrationInfo[ProductManager.OrganizationKey] = inputInfo[ProductManager.OrganizationKey];
            }
            if (inputInfo.ContainsKey(ProductManager.SerialNumberKey))
            {
                rinfo.RegistrationInfo["serialNumber"] = inputInfo[ProductManager.SerialNumberKey];
            }
            if (inputInfo.ContainsKey(EmailKey))
            {
                rinfo.RegistrationInfo[ProductManager.EmailKey] = inputInfo[ProductManager.EmailKey];
            }

            try
            {
                SecureLicense license = (SecureLicense)SecureLicenseManager.Validate(null, activatorType, rinfo);
                // Any non-null license counts as success and a null result gives false; thrown
                // errors are traced and rewritten by ExternalGenerateException.
                return license != null;

            }
            catch (Exception e) {
                throw ExternalGenerateException(e);
            }
        }

        /// <summary>
        /// Activate license on with activate code for target licensed product
        /// </summary>
        /// <param name="activatorType">Type of licensed product</param>
        /// <param name="activateCode">Activate code</param>
        /// <param name="serverID">Target server id</param>
        /// <returns>Result of activation</returns>
        public static bool ActivateByCode(Type activatorType, string activateCode, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            if (String.IsNullOrEmpty(activateCode))
            {
                throw new ArgumentNullException("activateCode");
            }
            if (String.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }

            LicenseValidationRequestInfo rinfo = new LicenseValidationRequestInfo() { ServerId = serverID, ActivateCode = activateCode, DisableCache = true };
            SecureLicense license;
            try
            {
                license = (SecureLicense)SecureLicenseManager.Validate(null, activatorType, rinfo);
                // A null or trial license after validation counts as failure. The exception thrown
                // here is caught just below, traced, and rethrown unchanged, so the method returns
                // true or throws and never returns false.
                if (license == null || license.IsTrial)
                {
                    throw new Exception("Activation failed");
                }
                return true;
            }
             catch (Exception e) {
                 throw ExternalGenerateException(e);
             }
        }

        /// <summary>
        /// Get Information About License
        /// </summary>
        /// <param name="serverID">Target server id</param>
        /// <param name="typeName">Product name type</param>
        /// <returns>Dictionary full of parsed information about somebody license for target product type</returns>
        public static Dictionary<string, string> GetLicenceActivateInfo(string serverID, string typeName)
        {
            // serverID is not checked here. GetServer and GetServerProperty throw for an unknown
            // server or a missing property, and a null list from GetInformationAboutLicense makes
            // the first index access throw NullReferenceException.
            Dictionary<string, string> licenseInfo = new Dictionary<string, string>();
            SPServer newServer = GetServer(serverID);
            string keyProperty = GetServerProperty(newServer);
            List<string> license = GetInformationAboutLicense(keyProperty, typeName);

            licenseInfo.Add(ProductManager.NameKey, license[0]);
            licenseInfo.Add(ProductManager.OrganizationKey, license[1]);
            licenseInfo.Add(ProductManager.SerialNumberKey, license[2]);
            licenseInfo.Add(ProductManager.EmailKey, license[3]);
            licenseInfo.Add(ProductManager.PrefixKey, license[4]);
            // The machine entry is the MachineProfile hash for that server, the same value
            // GetMachineKey returns.
            licenseInfo.Add(ProductManager.MachineKey, new MachineProfile(newServer).Hash);

            return licenseInfo;
        }

        /// <summary>
        /// Get Machine Key
        /// </summary>
        /// <param name="serverID">Target server id</param>
        /// <returns>Target machine key</returns>
        public static string GetMachineKey(string serverID) {
            SPServer newServer = GetServer(serverID);
            return new MachineProfile(newServer).Hash;
        }

        /// <summary>
        /// Online activation
        /// </summary>
        /// <param name="activatorType">Type of activator</param>
        /// <param name="serverID">Target server id</param>
        /// <returns>Activation Result</returns>
        public static bool ActivateOnline(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            if (String.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }

            LicenseValidationRequestInfo rinfo = new LicenseValidationRequestInfo() { ServerId = serverID, ActivateOnline = true, DisableCache = true };
            SecureLicense license;
            try
            {
                license = (SecureLicense)SecureLicenseManager.Validate(null, activatorType, rinfo);
                // As in ActivateByCode, a null or trial result becomes an exception, so false is
                // never returned.
                if (license == null || license.IsTrial)
                {
                    throw new Exception("Activation failed");
                }
                return true;
            }
            catch (Exception e)
            {
                throw ExternalGenerateException(e);
            }
        }

        /// <summary>
        /// Method for internal usage
        /// </summary>
        /// <returns>List of license prefixes</returns>
        public static List<string> GetLicensePrefixes(string typeName)
        {
            SecureLicenseContext context = GetCurrentContext(typeName);
            Type currenttype = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == typeName);

            if (currenttype == null)
            {
                throw new NullReferenceException("GetLicensePrefixes: type null");
            }

            // The named type's embedded license file is scanned. Each license is unlocked first,
            // and every license that can be unlocked by serial adds its serial-number prefix, with
            // duplicates kept.
            LicenseFile file = SecureLicenseManager.GetEmbeddedLicense(currenttype);
            List<string> lic = new List<string>();
            foreach (SecureLicense license in file.Licenses)
            {
                DecryptLicense(license, context);
                if (license.CanUnlockBySerial)
                {
                    lic.Add(license.SerialNumberInfo.Prefix);
                }
            }

            return lic;
        }

        /// <summary>
        ///Get current product version 
        /// </summary>
        /// <returns>Product version</returns>
        public static string GetProductVersion()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // This reads the file version from the assembly file's version resource, which can
            // differ from the assembly version.
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(asm.Location);
            return fvi.FileVersion;
        }

        /// <summary>
        /// Is this product support enterprise 
        /// </summary>
        /// <returns>Product version</returns>
        public static bool IsSupportEnterprise()
        {
            return true;
        }

        /// <summary>
        /// IsEnterpriseLicense
        /// </summary>
        /// <param name="activatorType">Type of activator</param>
        /// <param name="serverID">Target server id</param>
        /// <returns>Target license status</returns>
        public static bool IsEnterpriseLicense(Type activatorType, string serverID)
        {
            // Both arguments are ignored; the answer comes only from LicenseHelper.
            return LicenseHelper.IsEnterprise();
        }

        /// <summary>
        /// Get ActivatedOriginal License Subtype
        /// </summary>
        /// <param name="activatorType">activatorType</param>
        /// <param name="serverID">Target server id</param>
        /// <returns>Original license subtype</returns>
        public static string GetActivatedOriginalLicenseName(Type activatorType, string serverID)
        {
            // GetOriginalLicense checks the arguments and lets validation exceptions through. The
            // license's Type is returned when it is activated or unlocked, and an empty string
            // otherwise.
            object license = GetOriginalLicense(activatorType, serverID);

            SecureLicense original = license as SecureLicense;
            if (original == null)
            {
                return String.Empty;
            }

            if (original.IsActivated || original.IsUnlocked)
            {
                return original.Type;
            }

            // Not activated license
            return String.Empty;
        }
        
        /// <summary>
        /// Deactivate original license
        /// </summary>
        /// <param name="activatorType">activatorType</param>
        /// <param name="serverID">Target server id</param>
        public static void DeactivateOriginal(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            if (String.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }

            // This mirrors Deactivate but acts on the original license. When there is none, the
            // server property is removed instead, which throws if the id matches no farm server.
            SecureLicense original = (SecureLicense)GetOriginalLicense(activatorType, serverID);

            if (original != null)
            {
                try
                {
                    SecureLicenseManager.Deactivate(original, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteTrace("VLM: DeactivateOriginal failed " + ex.ToString());
                }
                original.LicenseFile.Delete(false, true);
            }
            else
            {
                RemoveLicenseFile(serverID, activatorType);
            }
        }
        #endregion
    }
}
