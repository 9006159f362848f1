/*
 * Wraps the licensing library's SecureLicenseProvider in static operations that check status,
 * register, activate and deactivate a product for one SharePoint farm server. Most public methods
 * build a LicenseContext2 whose Signature is the server ID, pass it with the activator type to
 * SecureLicenseProvider.Validate, and turn the returned SecureLicense or the exception into an
 * int, a bool or a message. Servers are looked up in SPFarm.Local.Servers. Stored license text is
 * read from, or removed from, the server's property bag under a name chosen by RuntimeEnvironment
 * or a fixed enterprise property name. Registration and activation failures are traced, and a
 * NoLicenseException is flattened into one message by SolveLicenseException.
 */
using System;
using ZaltaVex.Licensing.v3;
using System.ComponentModel;
using System.Reflection;
using System.Collections.Generic;
using Prirador.Licensing.Helpers;
using System.Linq;
using Microsoft.SharePoint.Administration;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Diagnostics;
namespace Prirador.Licensing
{
    /// <summary>
    /// Prirador Licensing Provider
    /// </summary>
    public static class ProductManager
    {
        /// <summary>
        /// Keys of the dictionary returned by GetLicenceActivateInfo and read by Register. name,
        /// organization and email also index the license's UserData and LicenseValues, while sn is
        /// stored in LicenseValues under serialNumber instead.
        /// </summary>
        private const string sn = "sn";
        private const string mc = "mc";
        private const string name = "name";
        private const string organization = "organization";
        private const string email = "email";
        private const string prefix = "prefix";
        #region private functions

        /// <summary>
        /// Loads the given license text into a LicenseFile and runs VerificationProvider on each
        /// license. Returns the details of the first license that has an activation code, in the
        /// fixed order name, organization, activation code, email, prefix, which
        /// GetLicenceActivateInfo reads by position. Returns null when no license has an activation
        /// code.
        /// </summary>
        private static List<string> GetLicenseDetail(string licenseFile, string typeName) 
        {
            LicenseRequest context = GetActivateLicenseInfo(typeName);
            LicenseFile lf = new LicenseFile();
            // The text imported here is the server property string returned by
            // GetEnterpriseLicenseInformation(SPServer).
            lf.Import(licenseFile);

            foreach (ZaltaVex.Licensing.v3.SecureLicense license in lf.Licenses)
            {
                // Runs before ActivationCode is read, because for an encrypted license it is the
                // step that hands the decrypted key to the license.
                VerificationProvider(license, context);
                if (!string.IsNullOrEmpty(license.ActivationCode))
                {
                    return new List<string>{
                        license.UserData[name], 
                        license.UserData[organization], 
                        license.ActivationCode,
                        license.UserData[email],
                        license.TypeLicense.Prefix};
                }
            }

            return null;
        }

        #region GetActivateLicenseInfo
        /// <summary>
        /// Finds the type in this assembly whose simple name equals typeName and wraps it in a
        /// LicenseRequest with a fresh LicenseContext2 and a stack trace that skips this frame.
        /// SingleOrDefault yields a null type when nothing matches and throws
        /// InvalidOperationException when two types share the name.
        /// </summary>
        private static LicenseRequest GetActivateLicenseInfo(string typeName)
        {
            var type = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == typeName);
            return new LicenseRequest(null, type, null, new LicenseContext2(), new System.Diagnostics.StackTrace(1));
        }

        /// <summary>
        /// Decrypts the context's encryptKey with the context's key and passes the result to
        /// SetEncryptKey, but only when Guard reports an encrypt key and the license reports
        /// CheckEncrypted. It returns without changes for an object that is not a SecureLicense or
        /// a context with no key.
        /// </summary>
        private static void VerificationProvider(object license, LicenseRequest context)
        {
            SecureLicense sl = license as SecureLicense;
            if (sl == null || context.key == null)
            {
                return;
            }
            if (Guard.IsEncryptKeyExist() && sl.CheckEncrypted)
            {
                byte[] encryptKey = null;
                try
                {
                    using (RijndaelManaged rijndael = new RijndaelManaged())
                    {
                        rijndael.IV = new byte[16];
                        rijndael.Key = context.key;
                        encryptKey = rijndael.CreateDecryptor().TransformFinalBlock(context.encryptKey, 0, context.encryptKey.Length);
                    }

                    sl.SetEncryptKey(encryptKey);
                }
                finally
                {
                    // Runs in finally, so the decrypted bytes are cleared whether or not
                    // SetEncryptKey throws; if the decryption itself throws, encryptKey is still
                    // null and nothing is cleared.
                    if (encryptKey != null)
                    {
                        Array.Clear(encryptKey, 0, encryptKey.Length);
                    }
                }
            }
        }
        #endregion


        /// <summary>
        /// Throws ArgumentNullException for a null type or a null or empty server ID, then
        /// validates with ElevationRequired set and the server ID as signature. Validate's result
        /// is returned uncast, and callers cast it with as SecureLicense.
        /// </summary>
        private static object GetLicenseInformation(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }
            LicenseContext2 info = new LicenseContext2() { ElevationRequired = true, Signature = serverID };
            return SecureLicenseProvider.Validate(null, activatorType, info);
        }

        /// <summary>
        /// Same as GetLicenseInformation except that IsRegistered is also set.
        /// GetActivatedOriginalLicenseName and DeactivateOriginal both go through this path.
        /// </summary>
        private static object GetEnterpriseLicenseInformation(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }
            LicenseContext2 info = new LicenseContext2() { IsRegistered = true, ElevationRequired = true, Signature = serverID };
            return SecureLicenseProvider.Validate(null, activatorType, info);
        }

        /// <summary>
        /// Returns the server's stored license text. The property name comes from
        /// RuntimeEnvironment unless the runtime reports an enterprise license, in which case the
        /// fixed enterprise property is read. Throws a plain Exception when that property is
        /// absent.
        /// </summary>
        private static string GetEnterpriseLicenseInformation(SPServer server)
        {
            var propertyName = RuntimeEnvironment.GetStoragePropertyName();
            if (RuntimeEnvironment.IsEnterpriseLicense())
            {
                propertyName = "TorbeRelEnterpriseLicense";
            }

            if (PersistedStorage.HasProperty(server, propertyName))
            {
                return server.Properties[propertyName].ToString();
            }

            throw new Exception("In target server license not exist");
        }

        private static SPServer GetServerObjectByID(string serverID)
        {
            SPServer targetServer = null;

            // Compares Id.ToString() with serverID ordinally, so the ID must be in the default
            // lowercase hyphenated Guid format. The loop does not break, so if several servers
            // match, the last one wins.
            foreach (SPServer server in SPFarm.Local.Servers)
            {
                if (server.Id.ToString() == serverID)
                {
                    targetServer = server;
                }
            }
            if (targetServer == null)
            {
                throw new Exception("Target server not found");
            }

            return targetServer;
        }

        /// <summary>
        /// Removes the stored license property from the server. The property name depends on the
        /// activator type's simple name: the enterprise property for a type named ELicense, the
        /// runtime storage property otherwise. The read path chooses by
        /// RuntimeEnvironment.IsEnterpriseLicense instead. Throws when the server ID matches no
        /// farm server.
        /// </summary>
        private static void UnregisterProduct(string serverID, Type activatorType)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }
            string propertyName = string.Empty;
            if (activatorType.Name.Equals("ELicense"))
            {
                propertyName = "TorbeRelEnterpriseLicense";
            }
            else
            {
                propertyName = RuntimeEnvironment.GetStoragePropertyName();
            }
            var server = GetServerObjectByID(serverID);
            PersistedStorage.RemoveProperty(server, propertyName);
        }

        /// <summary>
        /// Joins the message of each validation record and of each of its detail records into one
        /// Exception message, with no separator. A message is skipped when it already appears
        /// anywhere in the text built so far. Example: a record "A" with details "A" and "B" gives
        /// "AB", and a later record "B" adds nothing.
        /// </summary>
        private static Exception GenerateLicenseExceptionDetail(NoLicenseException nex)
        {
            StringBuilder sb = new StringBuilder();
            foreach (ValidationRecord vr in nex.Records)
            {
                if (!sb.ToString().Contains(vr.message))
                {
                    sb.Append(vr.message);
                }
                foreach (ValidationRecord detailVr in vr.details)
                {
                    if (!sb.ToString().Contains(detailVr.message))
                    {
                        sb.Append(detailVr.message);
                    }
                }
            }

            return new Exception(sb.ToString());
        }

        /// <summary>
        /// Traces the full exception text, then returns a flattened exception for a
        /// NoLicenseException and the original exception otherwise. Callers throw whatever comes
        /// back.
        /// </summary>
        private static Exception SolveLicenseException(Exception ex)
        {
            PriradorTraceProvider.TraceToDeveloper(ex.ToString());
            NoLicenseException nex = ex as NoLicenseException;
            if (nex != null)
            {
                return GenerateLicenseExceptionDetail(nex);
            }
            else
            {
                return ex;
            }
        }

        #endregion
        /// <summary>
        /// Get license status as an int value.
        /// </summary>
        /// <param name="activatorType">Activator type need to get license status.</param>
        /// <param name="serverID">Server need to get status, should not be null or empty string.</param>
        /// <returns>Returns int value of the license status, 0 when no license.</returns>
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

            // Same context as GetLicenseInformation, built inline so that validation exceptions
            // can be caught and mapped to a status.
            LicenseContext2 info = new LicenseContext2() { ElevationRequired = true, Signature = serverID };
            SecureLicense license;

            try
            {
                license = SecureLicenseProvider.Validate(null, activatorType, info) as SecureLicense;
            }
            catch (Exception ex)
            {
                // Any validation exception counts as no license. Only its message is traced.
                PriradorTraceProvider.TraceToDeveloper(ex.Message);
                return 0; // "License deactivated.";
            }
            if (license == null)
            {
                return 0; // "License deactivated.";
            }

            // Status codes: 0 for no license or failed validation, 1 for expired, 2 for encrypted
            // or for a valid non-enterprise license, 3 for a valid enterprise license, 4 for a
            // valid enterprise license with dependent activation. CheckEncrypted is tested first,
            // so an encrypted license reports 2 even when it has expired.
            SecureLicense sLicense = license as SecureLicense;
            if (sLicense.CheckEncrypted)
            {
                return 2;
            }
            if (sLicense.IsExpired == false)
            {
                if (sLicense.IsEnterpriseLicense)
                {
                    if (sLicense.IsDependActivation)
                    {
                        return 4;
                    }
                    return 3;
                }
                return 2;
            }
            return 1;
        }

        /// <summary>
        /// Get license time limit, return integer represent how many days the current license can run.
        /// </summary>
        /// <param name="activatorType">Activator type need to get license time limit.</param>
        /// <param name="serverID">Server need to get time limit, should not be null or empty string.</param>
        /// <returns>Returns int represent how many days the current license can run, -1 when no license or not able to get time limit.</returns>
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
            // Stays -1 when validation throws, returns no SecureLicense, or the license has no
            // trial.
            int timeSpan = -1;
            LicenseContext2 info = new LicenseContext2() { ElevationRequired = true, Signature = serverID };
            SecureLicense license = null;
            try
            {
                license = SecureLicenseProvider.Validate(null, activatorType, info) as SecureLicense;
            }
            catch (Exception exception)
            {
                PriradorTraceProvider.TraceToDeveloper(exception.Message);
            }
            if (license != null)
            {
                Trial trial = license.TrialRemaining();
                if (trial != null)
                {
                    // The cast truncates toward zero: 2.9 days remaining gives 2, and 0.5 days
                    // gives 0.
                    timeSpan = (int)trial.Remaining.TotalDays;
                }
            }
            return timeSpan;
        }

        /// <summary>
        /// Deactivate current license on target server.
        /// </summary>
        /// <param name="activatorType">Activator type of current product.</param>
        /// <param name="serverID">Server ID need to deactivate</param>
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
            // When a license validates, TryActivate is called with null arguments and the
            // license's UNData is then removed locally. When no license validates, the stored
            // server property is deleted instead.
            SecureLicense license = GetLicenseInformation(activatorType, serverID) as SecureLicense;
            if (license != null)
            {
                try
                {
                    SecureLicenseProvider.TryActivate(license, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.TraceToDeveloper("VLM: Deactivate failed " + ex.ToString());
                }
                // Runs even when TryActivate threw, because that failure is only traced.
                license.UNData.Remove(false, true);
                return;
            }
            // Reached only when no SecureLicense came back. UnregisterProduct also throws if the
            // server ID matches no farm server.
            UnregisterProduct(serverID, activatorType);
        }

        /// <summary>
        /// Register the product with the given user information.
        /// </summary>
        /// <param name="activatorType">Activator type of current product.</param>
        /// <param name="inputInfo">Input information include name, organization, sn, email, with correct name on it</param>
        /// <param name="serverID">Server ID register on.</param>
        /// <returns>Returns true if a license was returned.</returns>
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
            LicenseContext2 lcInfo = new LicenseContext2()
            {
                Signature = serverID,
                IsVerified = true,
                ElevationRequired = true
            };
            // Only keys present in inputInfo are copied, so absent keys leave the matching license
            // values unset. The serial number goes in under serialNumber, not sn.
            if (inputInfo.ContainsKey(name))
            {
                lcInfo.LicenseValues[name] = inputInfo[name];
            }
            if (inputInfo.ContainsKey(organization))
            {
                lcInfo.LicenseValues[organization] = inputInfo[organization];
            }
            if (inputInfo.ContainsKey(sn))
            {
                lcInfo.LicenseValues["serialNumber"] = inputInfo[sn];
            }
            if (inputInfo.ContainsKey(email))
            {
                lcInfo.LicenseValues[email] = inputInfo[email];
            }

            try
            {
                // Returns false only when Validate returns null. Any exception is traced and
                // rethrown, flattened when it is a NoLicenseException.
                return SecureLicenseProvider.Validate(null, activatorType, lcInfo) != null;
            }
            catch (Exception ex)
            {
                throw SolveLicenseException(ex);
            }
        }

        /// <summary>
        /// Activate the product by an activation code.
        /// </summary>
        /// <param name="activatorType">Activator type of current product.</param>
        /// <param name="activateCode">Activate license by activation code.</param>
        /// <param name="serverID">Server ID active by.</param>
        /// <returns>Returns true if activate success, otherwise throws an exception with the error message.</returns>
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
            // The activation code is carried to the provider in the context's LicensePath.
            LicenseContext2 info = new LicenseContext2() { Signature = serverID, LicensePath = activateCode, ElevationRequired = true };
            try
            {
                SecureLicense license = SecureLicenseProvider.Validate(null, activatorType, info) as SecureLicense;
                // An expired license counts as failure. The Exception thrown here is caught below
                // and comes back unchanged from SolveLicenseException, because it is not a
                // NoLicenseException.
                if ((license == null) || license.IsExpired)
                {
                    throw new Exception("Activation failed");
                }
                return true;
            }
            catch (Exception ex)
            {
                throw SolveLicenseException(ex);
            }
        }

        /// <summary>
        /// Get the information used activate the license.
        /// </summary>
        /// <param name="serverID">The server which need to get this information.</param>
        /// <param name="typeName">The product license type name.</param>
        /// <returns> Dictionary includes name, organization, sn, email, prefix, mc(machine code)</returns>
        public static Dictionary<string, string> GetLicenceActivateInfo(string serverID, string typeName)
        {
            // Throws if the server ID matches no farm server or the server has no stored license.
            // The detail list is read by position, so GetLicenseDetail's order must stay name,
            // organization, activation code, email, prefix. The activation code is returned under
            // the sn key, and mc is the server's key from MachineKeyProvider.
            Dictionary<string, string> info = new Dictionary<string, string>();
            SPServer server = GetServerObjectByID(serverID);
            var enterpriseLicInfo = GetEnterpriseLicenseInformation(server);
            List<string> licDetail = GetLicenseDetail(enterpriseLicInfo, typeName);
            info.Add(name, licDetail[0]);
            info.Add(organization, licDetail[1]);
            info.Add(sn, licDetail[2]);
            info.Add(email, licDetail[3]);
            info.Add(prefix, licDetail[4]);
            info.Add(mc, new MachineKeyProvider(server).Key);
            return info;
        }

        /// <summary>
        /// Get machine key of certain server.
        /// </summary>
        /// <param name="serverID">The server need to get machine key from.</param>
        /// <returns>Machine Key</returns>
        public static string GetMachineKey(string serverID)
        {
            SPServer server = GetServerObjectByID(serverID);
            MachineKeyProvider service = new MachineKeyProvider(server);
            return service.Key;
        }



        /// <summary>
        /// Activate product on target server as an online activation.
        /// </summary>
        /// <param name="activatorType">Activator type of current product.</param>
        /// <param name="serverID">Server need to activate.</param>
        /// <returns>Returns true if activate success, otherwise throws an exception with the error message.</returns>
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
            // Differs from ActivateByCode only in the context: IsCached is set instead of passing
            // a code in LicensePath. Failures are handled the same way.
            LicenseContext2 info = new LicenseContext2() { Signature = serverID, IsCached = true, ElevationRequired = true };
            try
            {
                SecureLicense license = SecureLicenseProvider.Validate(null, activatorType, info) as SecureLicense;
                if ((license == null) || license.IsExpired)
                {
                    throw new Exception("Activation failed");
                }
                return true;
            }
            catch (Exception ex)
            {
                throw SolveLicenseException(ex);
            }
        }

        /// <summary>
        /// Returns the type-license prefix of each license in the named type's license file that
        /// reports CanActivate after VerificationProvider has run on it, or an empty list when none
        /// can. The type is found by simple name in this assembly, and a NullReferenceException is
        /// thrown when no type matches.
        /// </summary>
        public static List<string> GetLicensePrefixes(string typeName)
        {
            LicenseRequest context = GetActivateLicenseInfo(typeName);
            Type type = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == typeName);
            if (type == null)
            {
                throw new NullReferenceException("GetLicensePrefixes: type null");
            }
            LicenseFile lf = SecureLicenseProvider.LoadLicenseFile(type);

            List<string> prefixes = new List<string>();
            foreach (ZaltaVex.Licensing.v3.SecureLicense license in lf.Licenses)
            {
                VerificationProvider(license, context);
                if (license.CanActivate)
                {
                    prefixes.Add(license.TypeLicense.Prefix);
                }
            }

            return prefixes;
        }

        /// <summary>
        /// Get product version
        /// </summary>
        /// <returns>File version of the executing assembly.</returns>
        public static string GetProductVersion()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // The version is read from the version resource of the assembly's file on disk, found
            // through its Location.
            FileVersionInfo fvInfo = FileVersionInfo.GetVersionInfo(asm.Location);
            return fvInfo.FileVersion;
        }

        /// <summary>
        /// Indicate current license support enterprise way activation or not
        /// </summary>
        /// <returns>Always true.</returns>
        public static bool IsSupportEnterprise()
        {
            return true;
        }

        /// <summary>
        /// Return whether the current license is an enterprise license.
        /// </summary>
        /// <param name="activatorType">Activator type of current product.</param>
        /// <param name="serverID">The server was checked.</param>
        /// <returns>True for an enterprise license.</returns>
        public static bool IsEnterpriseLicense(Type activatorType, string serverID)
        {
            return RuntimeEnvironment.IsEnterpriseLicense();
        }

        /// <summary>
        /// Get activated original license name.
        /// </summary>
        /// <param name="activatorType">Activator type of current product.</param>
        /// <param name="serverID">The server name need to get activated original name</param>
        /// <returns>Original license name, or an empty string.</returns>
        public static string GetActivatedOriginalLicenseName(Type activatorType, string serverID)
        {
            // Validates through the IsRegistered path and does not catch validation exceptions, so
            // they reach the caller. Returns the original license name only for a
            // dependent-activation or enterprise license, and an empty string otherwise.
            var license = GetEnterpriseLicenseInformation(activatorType, serverID) as SecureLicense;
            if (license == null)
            {
                return string.Empty;
            }
            if (license.IsDependActivation || license.IsEnterpriseLicense)
            {
                return license.OriginalLicenseName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Deactivate depended license on target server
        /// </summary>
        /// <param name="activatorType">Activator type of current product.</param>
        /// <param name="serverID">Server need to deactivate the depended original license</param>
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
            // Mirrors Deactivate but finds the license through the IsRegistered path. It falls
            // back to UnregisterProduct in the same way when no license is returned.
            SecureLicense license = GetEnterpriseLicenseInformation(activatorType, serverID) as SecureLicense;
            if (license != null)
            {
                try
                {
                    SecureLicenseProvider.TryActivate(license, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.TraceToDeveloper("VLM: DeactivateOriginal failed " + ex.ToString());
                }
                license.UNData.Remove(false, true);
                return;
            }
            UnregisterProduct(serverID, activatorType);
        }
    }
}
