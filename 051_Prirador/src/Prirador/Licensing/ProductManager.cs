/*
 * Wraps the licensing runtime in static methods that take a product Type and a SharePoint server
 * id as a string. Most methods build a LicenseValidationRequestInfo with DisableCache and
 * ServerId, set flags to register, activate by code, activate online or validate only the original
 * license, and pass it to SecureLicenseManager.Validate. The SecureLicense that comes back is then
 * turned into a status code, a count of remaining days, a name, or is deactivated and its file
 * deleted. Server ids are resolved against SPFarm.Local.Servers, and the static Type and Server on
 * LicenseHelper are set before its server key or enterprise check is read, so that state is shared
 * between calls. Errors are written to the licensing trace, and a NoLicenseException has its
 * messages joined into one plain Exception.
 */
namespace Prirador.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using ZaltaVex.Licensing.v3;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Prirador.Licensing.Helpers;
    using SecureLicenseProvider = ZaltaVex.Licensing.v3.SecureLicenseContext;
    using LicenseProviderParameters = ZaltaVex.Licensing.v3.LicenseValidationRequestInfo;
    using LicenseManagerEx = ZaltaVex.Licensing.v3.SecureLicenseManager;
    using LicenseEncryption = ZaltaVex.Licensing.v3.LicenseHelper;
    using Global = ZaltaVex.Licensing.v3.LicenseHelper;
    using LicenseTimeLimit = ZaltaVex.Licensing.v3.TimeLimitMonitor;
    using LicenseMachineInfo = ZaltaVex.Licensing.v3.DeployHelper;

    /// <summary>
    /// ServiceProxy calls these public static methods by name through reflection, so renaming one
    /// or changing its parameter list breaks those calls at run time, not at compile time.
    /// </summary>
    public static class ProductManager
    {
        #region Constants

        /// <summary>
        /// These keys are shared by the dictionary that Register takes and the one that
        /// GetLicenceActivateInfo returns; in Register "sn" is passed to the runtime as
        /// "serialNumber".
        /// </summary>
        const string ECodedValueName = "sn";
        /// <summary>
        /// Holds the machine code of the target server in GetLicenceActivateInfo's result.
        /// </summary>
        const string CompanyValueName = "mc";
        const string NameValueName = "name";
        const string OrgValueName = "organization";
        const string EmailValueName = "email";
        const string PrefixValueName = "prefix";

        #endregion

        #region Licensing helpers

        /// <summary>
        /// Get product reference info
        /// </summary>
        /// <param name="licenseInfo">License manager info</param>
        /// <param name="typeName">Product type</param>
        /// <returns>Reference info</returns>
        private static List<string> GetProductRefernceInfo(string licenseInfo, string typeName)
        {
            // Access information
            SecureLicenseProvider provider = GetLicenseProvider(typeName);

            // Load file
            LicenseFile file = new LicenseFile();
            // licenseInfo is the XML stored in the server property that GetRelevantLicenseName
            // selects.
            file.FromXmlString(licenseInfo);

            // The first license whose serial number is non-empty after decoding wins, so the order
            // of file.Licenses decides the result.
            foreach (SecureLicense license in file.Licenses)
            {
                // Update encrypt
                DecodeLicenseKey(license, provider);
                if (!string.IsNullOrEmpty(license.SerialNumber))
                {
                    // The order is fixed: 0 name, 1 organization, 2 serial number, 3 email, 4
                    // prefix. GetLicenceActivateInfo reads by these indexes, so reordering here
                    // puts values under the wrong keys.
                    return new List<string>(new string[] { license.RegistrationInfo[NameValueName],  license.RegistrationInfo[OrgValueName], license.SerialNumber, license.RegistrationInfo[EmailValueName], license.SerialNumberInfo.Prefix });
                }
            }

            // ERROR: LICENSE NOT FOUND
            return null;
        }

        /// <summary>
        /// Obtain secure license provider instance
        /// </summary>
        /// <param name="typeName">Current license type</param>
        /// <returns>Secure license provider</returns>
        private static SecureLicenseProvider GetLicenseProvider(string typeName)
        {
            // Access exist Licensing information
            Type licenseType = FindProductType(typeName);
            
            // Select Provider

            StackTrace previousMethods = new StackTrace(1, false);
            // StackTrace(1, false) skips this method's own frame and collects no file information.
            // licenseType is null when FindProductType finds no match.
            return new SecureLicenseProvider(null, licenseType, null, new LicenseProviderParameters(), previousMethods);
        }

        // ProductManager is built once for every product, so the product's licence type is looked up in the loaded assemblies.
        private static Type FindProductType(string typeName)
        {
            // Scans every loaded assembly. For one that fails to load fully, the partial ex.Types
            // array can hold nulls, hence the null filter. Types match on simple Name only,
            // ignoring namespace, and the first match wins, so two assemblies that each define a
            // type with the same name resolve to whichever is enumerated first. Returns null when
            // nothing matches.
            return AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException ex) { return ex.Types; } }).FirstOrDefault(o => o != null && o.Name == typeName);
        }

        /// <summary>
        /// Takes object so that an entry that is not a SecureLicense is simply left unchanged.
        /// </summary>
        private static void DecodeLicenseKey(object license, SecureLicenseProvider provider)
        {
            SecureLicense sl = license as SecureLicense;
            // Without a session key there is nothing to decrypt with, so the license stays as it
            // is.
            if (sl == null || provider._sessionKey == null)
                return;

            // Decryption happens only when LicenseHelper reports enterprise, which depends on the
            // Type and Server set earlier, and the license is still encrypted; otherwise the
            // method leaves the license unchanged.
            if (LicenseEncryption.IsEnterprise() && sl.IsStillEncrypted)
            {
                byte[] dataDecrypted = null;
                try
                {
                    using (System.Security.Cryptography.RijndaelManaged rijndaelManaged = new System.Security.Cryptography.RijndaelManaged())
                    {
                        rijndaelManaged.IV = new byte[16];
                        rijndaelManaged.Key = provider._sessionKey;
                        // The whole provider._license buffer is decrypted in one
                        // TransformFinalBlock call. With no catch here, a decryption error reaches
                        // the caller after the finally block runs.
                        dataDecrypted = rijndaelManaged.CreateDecryptor().TransformFinalBlock(provider._license, 0, provider._license.Length);
                    }
                    sl.ReloadWithKey(dataDecrypted);                    
                }
                finally
                {
                    // The plaintext bytes are wiped after ReloadWithKey, whether it succeeded or
                    // threw.
                    if (null != dataDecrypted)
                        Array.Clear(dataDecrypted, 0, dataDecrypted.Length);
                }
                return;
            }
        }

        /// <summary>
        /// Get license manager
        /// </summary>
        /// <param name="activatorType">Product type</param>
        /// <param name="serverID">Current server id</param>
        /// <returns>License file</returns>
        private static object LoadLicense(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }

            // Plain validation for the product and server. DisableCache is set on every request
            // this class builds.
            LicenseProviderParameters parameters = new LicenseProviderParameters
                                                       {
                                                           DisableCache = true,
                                                           ServerId = serverID
                                                       };
            return LicenseManagerEx.Validate(null, activatorType, parameters);
        }

        /// <summary>
        /// Get current license file
        /// </summary>
        /// <param name="activatorType">Product type</param>
        /// <param name="serverID">Current server id</param>
        /// <returns>License file</returns>
        private static object VerifyLicense(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }

            // Same request as LoadLicense plus OnlyOriginal. GetActivatedOriginalLicenseName and
            // DeactivateOriginal use this variant.
            LicenseProviderParameters parameters = new LicenseProviderParameters
            {
                OnlyOriginal = true,
                DisableCache = true,
                ServerId = serverID
            };
            return LicenseManagerEx.Validate(null, activatorType, parameters);
        }

        /// <summary>
        /// Chooses the property key: the per-server key from GenerateSPServerKey, or the fixed
        /// enterprise key when IsEnterprise is true. Both depend on LicenseHelper state, so callers
        /// set it first, as GetLicenceActivateInfo does.
        /// </summary>
        private static string GetRelevantLicenseName(SPServer targetServer)
        {
            string relevantLicenseName = Global.GenerateSPServerKey();

            if (Global.IsEnterprise())
            {
                relevantLicenseName = "PriradorSoftwareEnterpriseLicense";
            }

            if (Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist(targetServer, relevantLicenseName))
            {
                return targetServer.Properties[relevantLicenseName].ToString();
            }

            // A missing property ends the lookup with a plain Exception instead of an empty
            // result.
            throw new Exception("In target server license not exist");
        }

        // The runtime's LicenseHelper (Global) reads the product and server that a validation records (InitProductInfo);
        // a refused validation records none, so they are set for the product and server asked about.
        private static void SetLicenseState(Type activatorType, SPServer server)
        {
            Global.Type = activatorType;
            Global.Server = server;
        }

        /// <summary>
        /// Matches on Guid.ToString(), which gives the lowercase hyphenated form, so an id in
        /// braces or in uppercase finds nothing and leads to the exception below.
        /// </summary>
        private static SPServer GetTargetServer(string serverID)
        {
            SPServer targetServer = null;
            foreach (SPServer sp in SPFarm.Local.Servers)
            {
                if (sp.Id.ToString() == serverID)
                {
                    targetServer = sp;
                }
            }

            if (targetServer == null)
            {
                throw new Exception("Target server not found");
            }

            return targetServer;
        }

        private static void RemovePersistedLicense(string serverID, Type activatorType)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }

            string keyName = string.Empty;

            // A type named "ELicense" uses the fixed enterprise key; any other type gets the
            // per-server key after LicenseHelper state is set for it. GetTargetServer runs twice
            // on that path, scanning the farm each time.
            if (activatorType.Name.Equals("ELicense"))
            {
                keyName = "PriradorSoftwareEnterpriseLicense";
            }
            else
            {
                SetLicenseState(activatorType, GetTargetServer(serverID));
                keyName = Global.GenerateSPServerKey();
            }
                                   
            PersistedStorage.RemoveProperty(GetTargetServer(serverID), keyName);
        }

        /// <summary>
        /// Removes duplicates by substring, not by equality, and joins messages with no separator.
        /// For example, with a record "License expired" and a sub-record "expired", the sub-record
        /// is skipped because its text already occurs in the builder.
        /// </summary>
        private static Exception ProcessNoLicenseException(NoLicenseException ex)
        {
            StringBuilder errorMessages = new StringBuilder();

            foreach (ValidationRecord validationRecord in ex.ValidationRecords)
            {
                if (!errorMessages.ToString().Contains(validationRecord.Message))
                {
                    errorMessages.Append(validationRecord.Message);
                }

                foreach (ValidationRecord subRecord in validationRecord.SubRecords)
                {
                    if (!errorMessages.ToString().Contains(subRecord.Message))
                    {
                        errorMessages.Append(subRecord.Message);
                    }
                }
            }

            return new Exception(errorMessages.ToString());
        }

        /// <summary>
        /// Writes the full exception to the trace. A NoLicenseException is replaced by the
        /// flattened message exception; any other exception is returned as it is for the caller to
        /// throw.
        /// </summary>
        private static Exception ProcessException(Exception ex)
        {
            PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
            NoLicenseException nlEx = ex as NoLicenseException;
            if (nlEx != null)
            {
                return ProcessNoLicenseException(nlEx);
            }
            return ex;
        }

        #endregion

        #region Prirador.Licensing.ProductManager interface

        /// <summary>
        /// Get license status
        /// </summary>
        /// <param name="activatorType">Product type</param>
        /// <param name="serverID">Current server id</param>
        /// <returns>License status</returns>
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

            LicenseProviderParameters parameters = new LicenseProviderParameters
                                                       {
                                                           DisableCache = true,
                                                           ServerId = serverID
                                                       };

            SecureLicense slic = null;

            // A validation exception is traced and swallowed here, so it shows up below as Error
            // instead of reaching the caller.
            try
            {
                slic = LicenseManagerEx.Validate(null, activatorType, parameters) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }

            // The order of checks matters: still-encrypted comes before trial, and trial before
            // unlocked. An unlocked license that is not activated yields Unlocked; one that is
            // neither trial nor unlocked yields Locked.
            if (slic == null)
            {
                return (int)LicenseStatusType.Error;
            }
            else if (slic.IsStillEncrypted)
            {
                return (int)LicenseStatusType.Locked;
            }
            else if (slic.IsTrial)
            {
                return (int)LicenseStatusType.Trial;
            }
            else
            {
                if (slic.IsUnlocked)
                {
                    if (slic.IsActivated)
                    {
                        return (int)LicenseStatusType.Activated;
                    }
                    else
                    {
                        return (int)LicenseStatusType.Unlocked;
                    }
                }
                else
                {
                    return (int)LicenseStatusType.Locked;
                }
            }
        }


        /// <summary>
        /// Get license time limit (trial/subscription)
        /// </summary>
        /// <param name="activatorType">Product type</param>
        /// <param name="serverID">Current server id</param>
        /// <returns>Time limit value</returns>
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

            // -1 is returned when validation fails or the license has no time limit.
            int timeDifference = -1;
            LicenseProviderParameters parameters = new LicenseProviderParameters
                                                       {
                                                           DisableCache = true,
                                                           ServerId = serverID
                                                       };

            SecureLicense slic = null;

            try
            {
                slic = LicenseManagerEx.Validate(null, activatorType, parameters) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }

            if (slic != null)
            {
                LicenseTimeLimit license = slic.GetFirstTimeLimit();

                if (null != license)
                {
                    // The cast truncates toward zero, so 2.9 remaining days gives 2.
                    timeDifference = (int)license.RemainingTime.TotalDays;
                }
            }

            return timeDifference;
        }

        /// <summary>
        /// Deactivate current license
        /// </summary>
        /// <param name="activatorType">Current license type</param>
        /// <param name="serverID">Current server id</param>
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

            SecureLicense slic = null;
            // Any failure to load the license is ignored, and the method falls through to removing
            // the stored property.
            try
            {
                slic = (SecureLicense)LoadLicense(activatorType, serverID);
            }
            catch
            {
            }

            if (slic != null)
            {
                // A failed deactivation with the licensing runtime is only traced; the local
                // license file is still deleted afterwards.
                try
                {
                    LicenseManagerEx.Deactivate(slic, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteLicensingTrace("VLM: Deactivate failed " + ex.ToString());
                }

                slic.LicenseFile.Delete(false, true);
            }
            else
            {
                // With no loadable license, the stored server property is removed instead, using
                // the key chosen by RemovePersistedLicense.
                RemovePersistedLicense(serverID, activatorType);
            }
        }

        /// <summary>
        /// Register license
        /// </summary>
        /// <param name="activatorType">Product type</param>
        /// <param name="inputInfo">Licensing info</param>
        /// <param name="serverID">Current server id</param>
        /// <returns>Check result</returns>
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

            LicenseProviderParameters parameters = new LicenseProviderParameters
                                                       {
                                                           ServerId = serverID,
                                                           RegisterNow = true,
                                                           DisableCache = true
                                                       };

            // Only the name, organization, serial number and email keys are copied; any other key
            // in inputInfo is ignored, and a missing key is simply not set.
            if (inputInfo.ContainsKey(NameValueName))
            {
                parameters.RegistrationInfo[NameValueName] = inputInfo[NameValueName];
            }

            if (inputInfo.ContainsKey(OrgValueName))
            {
                parameters.RegistrationInfo[OrgValueName] = inputInfo[OrgValueName];
            }

            if (inputInfo.ContainsKey(ECodedValueName))
            {
                parameters.RegistrationInfo["serialNumber"] = inputInfo[ECodedValueName];
            }

            if (inputInfo.ContainsKey(EmailValueName))
            {
                parameters.RegistrationInfo[EmailValueName] = inputInfo[EmailValueName];
            }

            try
            {
                // Success means only that Validate returned something non-null; errors pass
                // through ProcessException before being thrown.
                return LicenseManagerEx.Validate(null, activatorType, parameters) != null;
            }
            catch (Exception ex)
            {
                throw ProcessException(ex);
            }
        }

        /// <summary>
        /// Activate license by activation code
        /// </summary>
        /// <param name="activatorType">Product type</param>
        /// <param name="activateCode">Activation code</param>
        /// <param name="serverID">Current server id</param>
        /// <returns>Activation check result</returns>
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

            LicenseProviderParameters parameters = new LicenseProviderParameters
            {
                ServerId = serverID,
                ActivateCode = activateCode,                
                DisableCache = true
            };

            try
            {
                SecureLicense license = LicenseManagerEx.Validate(null, activatorType, parameters) as SecureLicense;

                // A trial license counts as a failed activation even though Validate succeeded.
                // The exception thrown here is caught below, traced, and thrown again unchanged.
                if (license == null || license.IsTrial)
                {
                    throw new Exception("Activation failed");
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ProcessException(ex);
            }
        }

        /// <summary>
        /// Get current license info
        /// </summary>
        /// <param name="serverID">Server guid</param>
        /// <param name="typeName">Product type</param>
        /// <returns>License info</returns>
        public static Dictionary<string, string> GetLicenceActivateInfo(string serverID, string typeName)
        {
            // The steps run in order: resolve the server, set LicenseHelper state so
            // GetRelevantLicenseName picks the right key, read that license XML, then copy its
            // fields. The result always has the six keys added below.
            Dictionary<string, string> result = new Dictionary<string, string>();

            SPServer targetServer = GetTargetServer(serverID);
            SetLicenseState(FindProductType(typeName), targetServer);

            List<string> referenceInfo = GetProductRefernceInfo(GetRelevantLicenseName(targetServer), typeName);

            result.Add(NameValueName, referenceInfo[0]);
            result.Add(OrgValueName, referenceInfo[1]);

            result.Add(ECodedValueName, referenceInfo[2]);
            result.Add(EmailValueName, referenceInfo[3]);

            result.Add(PrefixValueName, referenceInfo[4]);

            // The same machine code that GetMachineKey returns for this server.
            result.Add(CompanyValueName, new LicenseMachineInfo(targetServer).MachineCode);

            return result;
        }

        /// <summary>
        /// Get machine key for current server info
        /// </summary>
        /// <param name="serverID">Server guid</param>
        /// <returns>Machine key</returns>
        public static string GetMachineKey(string serverID)
        {
            // Throws when serverID matches no farm server.
            return new LicenseMachineInfo(GetTargetServer(serverID)).MachineCode;
        }

        /// <summary>
        ///  Activate license online
        /// </summary>
        /// <param name="activatorType">Product type</param>
        /// <param name="serverID">Current server id</param>
        /// <returns>Activation check result</returns>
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

            LicenseProviderParameters parameters = new LicenseProviderParameters
            {
                ServerId = serverID,
                ActivateOnline = true,
                DisableCache = true
            };


            try
            {
                SecureLicense license = LicenseManagerEx.Validate(null, activatorType, parameters) as SecureLicense;

                if (license == null || license.IsTrial)
                {
                    throw new Exception("Activation failed");
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ProcessException(ex);
            }
        }

        /// <summary>
        /// Obtain license prefixes
        /// </summary>
        /// <param name="typeName">Current license type</param>
        /// <returns>Lisense prefix list</returns>
        public static List<string> GetLicensePrefixes(string typeName)
        {
            // The provider is built before the type is checked; GetLicenseProvider resolves the
            // same name again, so the loaded assemblies are scanned twice.
            SecureLicenseProvider provider = GetLicenseProvider(typeName);

            Type keyType = FindProductType(typeName);

            if (keyType == null)
            {
                throw new NullReferenceException("GetLicensePrefixes: type null");
            }
            // Load file
            LicenseFile file = LicenseManagerEx.GetEmbeddedLicense(keyType);
            List<string> prefixs = new List<string>();
            foreach (SecureLicense license in file.Licenses)
            {
                // Update encrypt
                DecodeLicenseKey(license, provider);
                // Only licenses that can be unlocked by serial contribute a prefix; repeated
                // prefixes are kept.
                if (license.CanUnlockBySerial)           
                {
                    prefixs.Add(license.SerialNumberInfo.Prefix);
                }
            }

            return prefixs;
        }

        /// <summary>
        /// Get product version
        /// </summary>
        /// <returns>Product version</returns>
        public static string GetProductVersion()
        {
           // Reads the file version of the assembly that contains this class, not the product
           // assembly whose type is passed to the other methods.
           return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }

        /// <summary>
        /// Check if is support enteprise license
        /// </summary>
        public static bool IsSupportEnterprise()
        {
            // ServiceProxy counts any call that completes as support and does not read this value.
            return true;
        }

        /// <summary>
        /// Check if its enterprise license or not
        /// </summary>
        /// <returns>True if isenterprise</returns>
        public static bool IsEnterpriseLicense(Type activatorType, string serverID)
        {
            // Leaves LicenseHelper's Type and Server set to this product and server for later
            // calls. Nothing checks for null here, and GetTargetServer throws when the id matches
            // no server.
            SetLicenseState(activatorType, GetTargetServer(serverID));
            return Global.IsEnterprise();
        }


        /// <summary>
        /// Get activated original license name
        /// </summary>
        /// <param name="activatorType">Product type</param>
        /// <param name="serverID">Server id</param>
        /// <returns>Original license name</returns>
        public static string GetActivatedOriginalLicenseName(Type activatorType, string serverID)
        {
            // VerifyLicense throws on a null type or empty id, and validation exceptions reach the
            // caller because nothing catches them here.
            SecureLicense slic = VerifyLicense(activatorType, serverID) as SecureLicense;

            if (slic == null)
            {
                return string.Empty;
            }

            // The license type name is returned only for a license that is activated or unlocked;
            // every other case gives an empty string.
            if (slic.IsActivated || slic.IsUnlocked)
            {
                return slic.Type;
            }
            else
            {
                return string.Empty;
            } 
        }

        /// <summary>
        /// Deactivate original license
        /// </summary>
        /// <param name="activatorType">Product type</param>
        /// <param name="serverID">Server id</param>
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

            // The direct cast throws if Validate returns a non-null object that is not a
            // SecureLicense, and validation errors propagate, unlike in Deactivate. ServiceProxy
            // falls back to Deactivate when a NullReferenceException comes out of this call.
            SecureLicense slic = (SecureLicense)VerifyLicense(activatorType, serverID);

            if (slic != null)
            {
                try
                {
                    LicenseManagerEx.Deactivate(slic, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteLicensingTrace("VLM: DeactivateOriginal failed " + ex.ToString());
                }

                // As in Deactivate, the file is deleted even when deactivation with the runtime
                // failed.
                slic.LicenseFile.Delete(false, true);
            }
            else
            {
                RemovePersistedLicense(serverID, activatorType);
            }
        }

        #endregion

        #region Internal methods

        private static bool StartsWithVSSignature(string productCode)
        {
            return productCode.StartsWith("SENT-", StringComparison.InvariantCultureIgnoreCase) || productCode.StartsWith("DENT-", StringComparison.InvariantCultureIgnoreCase);
        }

        #endregion
    }
}
