/*
 * Wraps the ZaltaVex LicenseLocks API for one product type and one SharePoint server id. Each
 * public operation builds a LicenseRequest whose HardwareId is the server id, calls
 * LicenseLocks.Validate, and turns the returned SecureLicense into a status code, a day count, a
 * boolean or a dictionary. Status, time limit and deactivation log failures through
 * PriradorTraceProvider and fall back to a default. Register and the activation methods rethrow
 * after ParseException flattens NoLicenseException reasons into one message. Licence details and
 * the machine key are read from a property stored on the matching SPServer. The class keeps no
 * state of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using ZaltaVex.Licensing.v3;
using System.Diagnostics;
using System.ComponentModel;
using System.Security.Cryptography;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Registration;

namespace Prirador.Licensing
{
    /// <summary>
    /// Static facade over ZaltaVex for one server's licence: status, remaining days, register,
    /// activate, deactivate and prefixes. serverID is both the hardware id passed to validation and
    /// the SPServer Id looked up in the farm.
    /// </summary>
    public static class ProductManager
    {
        /// <summary>
        /// Keys of the dictionaries exchanged with callers: Register reads sn, name, organization
        /// and email from its input, and GetLicenceActivateInfo returns all six.
        /// </summary>
        const string CONST_SN = "sn";
        const string CONST_MC = "mc";
        const string CONST_NAME = "name";
        const string CONST_ORGANIZATION = "organization";
        const string CONST_EMAIL = "email";
        const string CONST_PREFIX = "prefix";

        #region Private Methods

        /// <summary>
        /// Loads the licence XML and decrypts each licence with the validator built for typeName.
        /// It returns the first licence that has a serial number as a five-item list in the fixed
        /// order name, organization, serial number, email, prefix. GetLicenceActivateInfo reads the
        /// items by these positions. The method returns null when no licence has a serial number.
        /// </summary>
        private static List<string> GetLicenseInfoFromTextFile(string textLicense, string typeName)
        {
            LicenseValidator key = GetRSAKey(typeName);
            LicenseFile lf = new LicenseFile();
            lf.LoadXml(textLicense);
            foreach (SecureLicense sl in lf.Licenses)
            {
                TryDecryptCredentials(sl, key);
                if (!string.IsNullOrEmpty(sl.SerialNumber))
                {
                    List<string> result = new List<string>();

                    result.Add(sl.ReservedValues[CONST_NAME]);
                    result.Add(sl.ReservedValues[CONST_ORGANIZATION]);
                    result.Add(sl.SerialNumber);
                    result.Add(sl.ReservedValues[CONST_EMAIL]);
                    result.Add(sl.LicenseType.Prefix);
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the type in this assembly whose simple name equals typeName and builds a
        /// LicenseValidator for it; the validator supplies the Rijndael key material that
        /// TryDecryptCredentials uses. SingleOrDefault yields null when no type matches and throws
        /// InvalidOperationException when two types share the name.
        /// </summary>
        private static LicenseValidator GetRSAKey(string typeName)
        {
            Type activatorType = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(x => x.Name == typeName);
            // StackTrace(1, false) skips the current frame and captures no file or line
            // information.
            return new LicenseValidator((LicenseContext)null, activatorType, (object)null, new LicenseRequest(), new StackTrace(1, false));

        }

        /// <summary>
        /// Acts only when the argument is a SecureLicense, the validator has a Rijndael key,
        /// ArgumentGuard.CanUseLicenseCache() is true and the licence's private part is encrypted;
        /// in every other case the licence is left unchanged.
        /// </summary>
        private static void TryDecryptCredentials(object licence, LicenseValidator key)
        {
            var license = licence as SecureLicense;
            if (license == null || key.RijndaelKey == null)
                return;
            if (ArgumentGuard.CanUseLicenseCache() && license.PrivateEncrypted)
            {
                byte[] privkey = null;
                try
                {
                    using (RijndaelManaged rijn = new RijndaelManaged())
                    {
                        rijn.IV = new byte[16];
                        rijn.Key = key.RijndaelKey;
                        // Decrypts the validator's RijndaelIV bytes with its RijndaelKey and a
                        // 16-byte IV, and the result is loaded as the licence's private key.
                        privkey = rijn.CreateDecryptor().TransformFinalBlock(key.RijndaelIV, 0, key.RijndaelIV.Length);
                    }
                    license.SetPrivateKeyFromXml(privkey);
                }
                finally
                {
                    // Runs whether or not loading succeeded, so the decrypted key bytes are
                    // overwritten with zeros before the method returns.
                    if (privkey != null)
                        Array.Clear(privkey, 0, privkey.Length);
                }
            }
        }

        /// <summary>
        /// ThrowNoLicenseException is set, so the library is asked to report a missing or invalid
        /// licence as an exception; Deactivate swallows that exception.
        /// </summary>
        private static object TryValidateLicense(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");
            LicenseRequest parms = new LicenseRequest()
            {
                ThrowNoLicenseException = true
            };


            parms.HardwareId = serverID;


            return LicenseLocks.Validate(null, activatorType, parms);
        }

        /// <summary>
        /// Identical to TryValidateLicense except that OnlyActivated is also set; the two
        /// "original" licence methods use this variant.
        /// </summary>
        private static object TryValidateOriginal(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");
            LicenseRequest parms = new LicenseRequest()
            {
                ThrowNoLicenseException = true,
                OnlyActivated = true
            };


            parms.HardwareId = serverID;


            return LicenseLocks.Validate(null, activatorType, parms);
        }

        /// <summary>
        /// Reads the licence text stored on the server. The property name is the configured server
        /// key, replaced by the enterprise property name when enterprise licensing is configured.
        /// IsEnterpriseLicense ignores its arguments, so passing nulls is enough. The method throws
        /// when the property is absent.
        /// </summary>
        private static string GetLicenseFromFarmProperty(SPServer server)
        {
            var propName = LicenseConfiguration.GetLicenseServerKey();
            var isEnterprise = IsEnterpriseLicense(null, null);
            if (isEnterprise)
            {
                propName = "PriradorSoftwareEnterpriseLicense";
            }
            if (!Helpers.PersistedStorage.IsPropertyExist(
					server,
					propName))
                throw new Exception("In target server license not exist");
            return server.Properties[propName].ToString();
        }

        /// <summary>
        /// Scans every farm server and compares Id.ToString() with serverID exactly. serverID must
        /// therefore be the Guid in its default hyphenated lowercase form; an uppercase or braced
        /// id finds nothing and throws.
        /// </summary>
        private static SPServer FindSPServerById(string serverID)
        {
            SPServer server = null;
            foreach (SPServer s in SPFarm.Local.Servers)
                if (s.Id.ToString() == serverID)
                    server = s;

            if (server == null)
                throw new Exception("Target server not found");
            return server;
        }

        /// <summary>
        /// Removes the stored licence property from the server. Unlike GetLicenseFromFarmProperty,
        /// the property name here follows the activator type name rather than the configuration: a
        /// type named ELicense maps to the enterprise property and any other type maps to the
        /// configured server key. Throws if the server id is not in the farm.
        /// </summary>
        private static void ClearProperty(string serverID, Type activatorType)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            string s = string.Empty;
            if (activatorType.Name.Equals("ELicense"))
            {
                s = "PriradorSoftwareEnterpriseLicense";
            }
            else
            {
                s = LicenseConfiguration.GetLicenseServerKey();
            }
            Prirador.Licensing.Helpers.PersistedStorage.RemoveProperty(
				FindSPServerById(serverID), 
				s);
        }

        /// <summary>
        /// Concatenates the Reason of each validation error and of its direct inner errors, with no
        /// separator, skipping any reason already contained in the text built so far. For example,
        /// the reasons "Expired", "Expired" and "Bad key" give "ExpiredBad key". Because the check
        /// is a substring test, a reason that appears inside an earlier one is also dropped.
        /// </summary>
        private static Exception GetNoLicenseException(NoLicenseException ex)
        {
            StringBuilder sb = new StringBuilder();
            foreach (ValidationRecord vr in ex.ValidationErrors)
            {
                if (!sb.ToString().Contains(vr.Reason))
                    sb.Append(vr.Reason);
                foreach (ValidationRecord vr1 in vr.InnerValidationErrors)
                    if (!sb.ToString().Contains(vr1.Reason))
                        sb.Append(vr1.Reason);
            }
            return new Exception(sb.ToString());
        }

        /// <summary>
        /// Traces the full exception text first. It then returns a new Exception carrying the
        /// flattened reasons for a NoLicenseException, or the same exception otherwise, for the
        /// caller to throw.
        /// </summary>
        private static Exception ParseException(Exception ex)
        {
            Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
            NoLicenseException nlexception = ex as NoLicenseException;
            if (nlexception != null)
                return GetNoLicenseException(nlexception);
            return ex;
        }

        #endregion

        #region Public Methods


        /// <summary>
        /// Get product license status.
        /// </summary>
        public static int GetLicenseStatus(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            LicenseRequest parms = new LicenseRequest()
            {
                ThrowNoLicenseException = true
            };
            parms.HardwareId = serverID;
            SecureLicense license;
            try
            {
                license = LicenseLocks.Validate(null, activatorType, parms);
            }
            catch (Exception ex)
            {
                Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(ex.Message);
                return 0;
            }
            if (license == null)
                return 0;

            SecureLicense sLicense = license as SecureLicense;

            if (sLicense.PrivateEncrypted) return 2;
            if (!sLicense.IsTrial)
            {
                if (sLicense.IsActivated)
                {
                    if (sLicense.IsUnlocked)
                        return 4;
                    else
                        return 3;
                }
                else
                    return 2;
            }
            else
                return 1;
        }

        /// <summary>
        /// Get remaining license time in days.
        /// </summary>
        public static int GetLicenseTimeLimit(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            int timeLimit = -1;

            LicenseRequest parms = new LicenseRequest()
            {
                ThrowNoLicenseException = true
            };
            parms.HardwareId = serverID;
            SecureLicense license = null;
            try
            {
                license = LicenseLocks.Validate(null, activatorType, parms);
            }
            catch (Exception ex)
            {
                Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }
            if (license != null)
            {
                SecureLicense sLicense = license as SecureLicense;
                TimeLimitMonitor ldate = sLicense.GetRealExpireDate();
                if (ldate != null)
                {
                    timeLimit = (int)ldate.Remaining.TotalDays;
                }
            }
            return timeLimit;
        }


        /// <summary>
        /// Deactivate licences.
        /// </summary>
        public static void Deactivate(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            SecureLicense license = null;
            try
            {
                license = (SecureLicense)TryValidateLicense(activatorType, serverID);
            }
            catch
            {
            }
            if (license != null)
            {
                try
                {
                    LicenseLocks.DeactivateUsingWS(license, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace("VLM: Deactivate failed " + ex.ToString());
                }
                // Runs even when the web-service call above failed, so local storage is cleared in
                // both cases.
                license.Metadata.RemoveFromStorage(false, true);
            }
            else
                ClearProperty(serverID, activatorType);
        }

        /// <summary>
        /// Register licences.
        /// </summary>
        public static bool Register(Type activatorType, Dictionary<string, string> inputInfo, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (inputInfo == null)
                throw new ArgumentNullException("inputInfo");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");


            LicenseRequest parms = new LicenseRequest()
            {
                ThrowNoLicenseException = true,
                GetSerialNumberFromUser = true
            };

            parms.HardwareId = serverID;

            if (inputInfo.ContainsKey(CONST_NAME))
                parms.UserData["name"] = inputInfo[CONST_NAME];

            if (inputInfo.ContainsKey(CONST_ORGANIZATION))
                parms.UserData["organization"] = inputInfo[CONST_ORGANIZATION];

            if (inputInfo.ContainsKey(CONST_SN))
                parms.UserData["serialNumber"] = inputInfo[CONST_SN];

            if (inputInfo.ContainsKey(CONST_EMAIL))
                parms.UserData["email"] = inputInfo[CONST_EMAIL];
            try
            {
                object license = LicenseLocks.Validate(null, activatorType, parms);
                return (license != null);
            }
            catch (Exception ex)
            {
                throw ParseException(ex);
            }
        }

        /// <summary>
        /// Activate licences by activation code.
        /// </summary>
        public static bool ActivateByCode(Type activatorType, string activateCode, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(activateCode))
                throw new ArgumentNullException("activateCode");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");


            LicenseRequest parms = new LicenseRequest()
            {
                ThrowNoLicenseException = true

            };
            parms.HardwareId = serverID;
            parms.LicenseKey = activateCode;

            try
            {
                SecureLicense license = LicenseLocks.Validate(null, activatorType, parms);
                if (license == null || license.IsTrial)
                    throw new Exception("Activation failed");
                return true;
            }
            catch (Exception ex)
            {
                throw ParseException(ex);
            }
        }


        /// <summary>
        /// Get licence ActivateInfo.
        /// </summary>
        public static Dictionary<string, string> GetLicenceActivateInfo(string serverID, string typeName)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            SPServer server = FindSPServerById(serverID);
            string licText = GetLicenseFromFarmProperty(server);
            List<string> licInfo = GetLicenseInfoFromTextFile(licText, typeName);
            result.Add(CONST_NAME, licInfo[0]);
            result.Add(CONST_ORGANIZATION, licInfo[1]);
            result.Add(CONST_SN, licInfo[2]);
            result.Add(CONST_EMAIL, licInfo[3]);
            result.Add(CONST_PREFIX, licInfo[4]);
            result.Add(CONST_MC, new MachineIdentity(server).Machine);
            return result;
        }
        /// <summary>
        /// Get MachineKey.
        /// </summary>
        public static string GetMachineKey(string serverID)
        {
            SPServer server = FindSPServerById(serverID);
            return new MachineIdentity(server).Machine;
        }

        /// <summary>
        /// Activate licences using WS.
        /// </summary>
        public static bool ActivateOnline(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");


            LicenseRequest parms = new LicenseRequest()
            {
                ThrowNoLicenseException = true,
                AllowOnlineActivation = true

            };
            parms.HardwareId = serverID;


            try
            {
                SecureLicense license = LicenseLocks.Validate(null, activatorType, parms);
                if (license == null || license.IsTrial)
                    throw new Exception("Activation failed");
                return true;
            }
            catch (Exception ex)
            {
                throw ParseException(ex);
            }
        }

        /// <summary>
        /// Get all Prefixes for product or null.
        /// </summary>
        public static List<string> GetLicensePrefixes(string typeName)
        {

            LicenseValidator key = GetRSAKey(typeName);
            Type activatorType = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(x => x.Name == typeName);
            if (activatorType == null)
                throw new NullReferenceException("GetLicensePrefixes: type null");
            
            LicenseFile lf = LicenseLocks.GetLicenseFile(activatorType);

            var result = new List<string>();
            foreach (SecureLicense sLicense in lf.Licenses)
            {
                TryDecryptCredentials(sLicense, key);
                if (sLicense.IsValid)
                    result.Add(sLicense.LicenseType.Prefix);
            }

            return result;
        }


        /// <summary>
        /// Get product Version.
        /// </summary>
        public static string GetProductVersion()
        {
            var asm = Assembly.GetExecutingAssembly();
            var fv = FileVersionInfo.GetVersionInfo(asm.Location);
            return fv.FileVersion;
        }

        /// <summary>
        /// Returns True if enterprise licensing is supported.
        /// </summary>
        public static bool IsSupportEnterprise()
        {
            return true;
        }

        /// <summary>
        /// Returns True if Enterprise License 
        /// </summary>
        /// <param name="activatorType"></param>
        /// <param name="serverID"></param>
        /// <returns></returns>
        public static bool IsEnterpriseLicense(Type activatorType, string serverID)
        {
            return LicenseConfiguration.IsEnterpriseLicense();
        }

        /// <summary>
        /// Get activated original license name
        /// </summary>
        public static string GetActivatedOriginalLicenseName(Type activatorType, string serverID)
        {

            var license = TryValidateOriginal(activatorType, serverID) as SecureLicense;
            if (license == null)
            {
                return string.Empty;
            }
            else
            {
                if (license.IsUnlocked || license.IsActivated)
                {
                    return license.LicenseName;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Deactivate lincense if Activated
        /// </summary>
        public static void DeactivateOriginal(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");
            SecureLicense license = (SecureLicense)TryValidateOriginal(activatorType, serverID);
            if (license != null)
            {
                try
                {
                    LicenseLocks.DeactivateUsingWS(license, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace("VLM: DeactivateOriginal failed " + ex.ToString());
                }
                license.Metadata.RemoveFromStorage(false, true);
            }
            else
                ClearProperty(serverID, activatorType);
        }



        /// <summary>
        /// Checks, ignoring case, whether the text begins with either of two fixed prefixes.
        /// </summary>
        private static bool ContainsKeyForOldInfolight(string licText)
        {
            return licText.StartsWith("SENT-", StringComparison.InvariantCultureIgnoreCase) ||
            licText.StartsWith("DENT-", StringComparison.InvariantCultureIgnoreCase);
        }
        #endregion
    }
}
