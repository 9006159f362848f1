/*
 * Answers licence questions and makes licence changes for one SharePoint server, named by its Id
 * string. Each query or change builds a fresh ValidationOptions with offline storage turned on and
 * passes it to SecureLicenseProvider.Validate. The calls differ only in the options they add
 * (trial request, activation code, online activation, trials disabled) and in how they read the
 * SecureLicense that comes back. Deactivation asks the library to deactivate and then clears the
 * licence file; when no license validates, it deletes the licence property from the server's
 * property bag instead. Activation details come from licence text stored on the server, decrypted
 * license by license with a session built for a type found by name in this assembly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Prirador.Licensing.Helpers;
using ZaltaVex.Licensing.v3;
using Microsoft.SharePoint.Administration;
using NoLicenseException = ZaltaVex.Licensing.v3.NoLicenseException;


namespace Prirador.Licensing
{
    /// <summary>
    /// Static entry point for licence queries and changes on one farm server, identified by its
    /// SPServer Id string. Every public call that takes an activator type validates through
    /// ZaltaVex against that type.
    /// </summary>
    public static class ProductManager
    {
        #region configuration variables

        /// <summary>
        /// Keys of the dictionaries read by Register and returned by GetLicenceActivateInfo.
        /// Register forwards the serial to the library under the UserData key "serialNumber", not
        /// under this key.
        /// </summary>
        private const string SerialNumber = "sn";
        private const string MachineKey = "mc";
        private const string Name = "name";
        private const string Organization = "organization";
        private const string Email = "email";
        private const string Prefix = "prefix";
        #endregion

        #region Support methods

        /// <summary>
        /// Parses the licence text and decrypts each license in turn. It returns details from the
        /// first license with a non-empty SerialNumber, in the fixed order name, organization,
        /// serial, email, prefix. GetLicenceActivateInfo reads that list by position.
        /// </summary>
        private static List<string> GetLicenseInfo(string licenseStr, string typeName)
        {
            LicenseSession privContext = GetLicenseContext(typeName);

            var _LicenseFile = new LicenseFile();

            _LicenseFile.LoadText(licenseStr);
            foreach (SecureLicense license in _LicenseFile.Licenses)
            {
                ProductManager.DecryptSL(license, privContext);
                if (String.IsNullOrEmpty(license.SerialNumber)) continue;

                return new List<string>
                       {
                           license.RegistrationInfo[Name],
                           license.RegistrationInfo[Organization],
                           license.SerialNumber,
                           license.RegistrationInfo[Email],
                           license.SerialNumberInfo.Prefix
                       };
            }
            // Reached only when no license in the file carries a serial number.
            return null;
        }

        /// <summary>
        /// Looks up the type in this assembly whose simple Name equals typeName. SingleOrDefault
        /// yields null when nothing matches and throws when two types share the name. StackTrace(1,
        /// false) skips this method's own frame, so the session records the stack from the caller
        /// onward.
        /// </summary>
        private static LicenseSession GetLicenseContext(string typeName)
        {
            Type type = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == typeName);
            return new LicenseSession((System.ComponentModel.LicenseContext)null, type, null, new ValidationOptions(), new StackTrace(1, false));
        }

        /// <summary>
        /// Decrypts a still-encrypted SecureLicense in place. It only acts when the object is a
        /// SecureLicense, the session has a PrivateKey and the code runs inside SharePoint; in
        /// every other case the license is left unchanged. The session's PrivateData is decrypted
        /// with RijndaelManaged in its default CBC mode with PKCS7 padding, using PrivateKey as the
        /// key.
        /// </summary>
        private static void DecryptSL(object license, LicenseSession context)
        {
            var eLicense = license as SecureLicense;
            if (eLicense == null || context.PrivateKey == null) return;
            if (LicenseEnvironment.RunningInSharePoint() && eLicense.IsStillEncrypted)
            {
                byte[] decryptedData = null;
                try
                {
                    using (var rijndaelManaged = new RijndaelManaged())
                    {
                        rijndaelManaged.IV = new byte[16];
                        rijndaelManaged.Key = context.PrivateKey;
                        ICryptoTransform cryptoTransform = rijndaelManaged.CreateDecryptor();
                        decryptedData = cryptoTransform.TransformFinalBlock(
                                          context.PrivateData, 0, context.PrivateData.Length);
                    }
                    // The plaintext buffer is handed to the license before the finally block wipes
                    // the local array.
                    eLicense.SetDecryptedBuffer(decryptedData);
                }
                finally
                {
                    // Zeroes the local plaintext array in every case, including when
                    // SetDecryptedBuffer throws. If TransformFinalBlock throws, decryptedData is
                    // still null and there is nothing to clear.
                    if (decryptedData != null)
                        Array.Clear(decryptedData, 0, decryptedData.Length);
                }
            }
        }

        #endregion

        #region public methods

        /// <summary>
        /// Returns a LicenseStatus cast to int. A thrown exception or a null license gives
        /// NoLicense. A license that is still encrypted gives Invalid, and a trial gives Trial. A
        /// non-trial license that is unlocked gives Original when activated and Offline when not;
        /// one that is not unlocked gives Invalid.
        /// </summary>
        public static int GetLicenseStatus(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            var context = new ValidationOptions
            {
                UseOfflineStorage = true,
                ServerID = serverID
            };
            SecureLicense license;

            try
            {
                license = SecureLicenseProvider.Validate(null, activatorType, context);
            }
            catch (Exception e)
            {
                // Only the message is traced; the exception is turned into a NoLicense status, not
                // rethrown.
                PriradorTraceProvider.WriteToTrace(e.Message);
                
                return (int)LicenseStatus.NoLicense;
            }

            if (license == null)
                return (int) LicenseStatus.NoLicense;

            SecureLicense sLicense = license;
            if (sLicense.IsStillEncrypted)
                return (int)LicenseStatus.Invalid;

            if (!sLicense.IsTrial)
            {
                // For example, IsUnlocked true with IsActivated false yields Offline, while
                // IsUnlocked false yields Invalid whatever IsActivated is.
                return sLicense.IsUnlocked ? sLicense.IsActivated ? (int)LicenseStatus.Original : (int)LicenseStatus.Offline : (int)LicenseStatus.Invalid;
            }
            return (int)LicenseStatus.Trial;
        }

        /// <summary>
        /// Returns the forward limit's TimeLimit in whole days. The int cast truncates, so 29.9
        /// days gives 29. It returns -1 when validation throws, returns null, or the license has no
        /// forward limit.
        /// </summary>
        public static int GetLicenseTimeLimit(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            var result = -1;

            var context = new ValidationOptions
            {
                UseOfflineStorage = true,
                ServerID = serverID
            };
            SecureLicense license = null;

            try
            {
                license = SecureLicenseProvider.Validate(null, activatorType, context);
            }
            catch (Exception e)
            {
                // The failure is traced only, so the method falls through and returns -1.
                PriradorTraceProvider.WriteToTrace(e.Message);
            }

            if (license != null)
            {
                TrialPeriod limit = license.GetForwardLimit();
                if (limit != null) result = (int)limit.TimeLimit.TotalDays;
            }

            return result;
        }

        /// <summary>
        /// Looks up the current license; any exception from that lookup, including a failed cast,
        /// is swallowed and leads to the property-removal path. When a license is found, the
        /// library deactivation is attempted and its failure is traced only. The licence file is
        /// deactivated either way.
        /// </summary>
        public static void Deactivate(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            SecureLicense sLicense = null;
            try
            {
                sLicense = (SecureLicense)GetLicenseBase(activatorType, serverID);
            }
            catch
            {
            }
    
            if (sLicense != null)
            {
                //deactive server
                try
                {
                    SecureLicenseProvider.TryDeactivateSimple(sLicense, null, activatorType, null);
                }
                catch (Exception e)
                {
                    PriradorTraceProvider.WriteToTrace("VLM: Deactivate failed " + e.ToString());                   
                }
                //unistall license file
                sLicense.LicenseFile.Deactivate(false, true);
            }
            else
                RemoveLicenseFile(serverID, activatorType);
        }

        /// <summary>
        /// Validates with RequestTrial set, so the library may issue a trial. Only the name,
        /// organization, serial and email entries present in inputInfo are copied into UserData;
        /// other keys are ignored. Returns true when a license results. Any exception is traced and
        /// rethrown through ConvertException.
        /// </summary>
        public static bool Register(Type activatorType, Dictionary<string, string> inputInfo, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (inputInfo == null)
                throw new ArgumentNullException("inputInfo");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            var context = new ValidationOptions
            {
                ServerID = serverID,
                RequestTrial = true,
                UseOfflineStorage = true
            }; 

            if (inputInfo.ContainsKey(Name))
                context.UserData[Name] = inputInfo[Name];

            if (inputInfo.ContainsKey(Organization))
                context.UserData[Organization] = inputInfo[Organization];

            // The serial goes into UserData under "serialNumber", not "sn".
            if (inputInfo.ContainsKey(SerialNumber))
                context.UserData["serialNumber"] = inputInfo[SerialNumber];

            if (inputInfo.ContainsKey(Email))
                context.UserData[Email] = inputInfo[Email];

            try
            {
                return SecureLicenseProvider.Validate(null, activatorType, context) != null;
            }
            catch (Exception e)
            {
                throw ConvertException(e);
            }
        }

        /// <summary>
        /// Validates with the supplied activation code. A null or trial result counts as failure
        /// and is thrown, and the catch converts it like any other error. So the method either
        /// returns true or throws; it never returns false.
        /// </summary>
        public static bool ActivateByCode(Type activatorType, string activateCode, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(activateCode))
                throw new ArgumentNullException("activateCode");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            var context = new ValidationOptions
            {
                ServerID = serverID,
                ActivationCode = activateCode,
                UseOfflineStorage = true
            };

            try
            {
                var license = SecureLicenseProvider.Validate(null, activatorType, context);
                if (license == null || license.IsTrial)
                    throw new Exception("Activation failed");
                return true;
            }
            catch (Exception e)
            {
                throw ConvertException(e);
            }
        }

        /// <summary>
        /// Builds the activation details for a server: registration data taken from the licence
        /// text stored on it, plus its machine key. It throws when the server is not in the farm or
        /// holds no licence property.
        /// </summary>
        public static Dictionary<string, string> GetLicenceActivateInfo(string serverID, string typeName)
        {
            var result = new Dictionary<string, string>();

            SPServer server = GetSPServerFromServerID(serverID);

            List<string> licenseInfo = GetLicenseInfo(GetSECT(server), typeName);

            // Positions 0 to 4 follow the order set by GetLicenseInfo: name, organization, serial,
            // email, prefix.
            result.Add(Name, licenseInfo[0]);
            result.Add(Organization, licenseInfo[1]);
            result.Add(SerialNumber, licenseInfo[2]);
            result.Add(Email, licenseInfo[3]);
            result.Add(Prefix, licenseInfo[4]);
            result.Add(MachineKey, new MachineKeyGenerator(server).Id);
            return result;
        }

        /// <summary>
        /// Throws when no farm server has this Id string.
        /// </summary>
        public static string GetMachineKey(string serverID)
        {
            return new MachineKeyGenerator(GetSPServerFromServerID(serverID)).Id;
        }

        /// <summary>
        /// Same as ActivateByCode, but it sets UseActivationCode instead of passing a code. A null
        /// or trial result is thrown as failure.
        /// </summary>
        public static bool ActivateOnline(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            var context = new ValidationOptions
            {
                ServerID = serverID,
                UseActivationCode = true,
                UseOfflineStorage = true
            };

            try
            {
                var license = SecureLicenseProvider.Validate(null, activatorType, context);
                if (license == null || license.IsTrial)
                    throw new Exception("Activation failed");
                return true;
            }
            catch (Exception e)
            {
                throw ConvertException(e);
            }
        }

        /// <summary>
        /// Collects the serial-number prefix of every license in the type's licence file that can
        /// be unlocked by serial, decrypting each license first.
        /// </summary>
        public static List<string> GetLicensePrefixes(string typeName)
        {            
            LicenseSession context = GetLicenseContext(typeName);

            var assembly = Assembly.GetExecutingAssembly();
            Type type = assembly.GetTypes().SingleOrDefault(t => t.Name == typeName);

            // The type name must match exactly one type in this assembly. An unknown name gives
            // this exception.
            if (type == null)
                throw new NullReferenceException("GetLicensePrefixes: type null");
            var Licenses = SecureLicenseProvider.LoadLicenseFile(type);

            var result = new List<string>();

            foreach (SecureLicense license in Licenses.Licenses)
            {
                ProductManager.DecryptSL(license, context);
                if (!license.CanUnlockBySerial) continue;
                
                result.Add(license.SerialNumberInfo.Prefix);
            }

            return result;
        }

        /// <summary>
        /// Reads the file version from the assembly's file on disk, not from the assembly version
        /// attribute.
        /// </summary>
        public static string GetProductVersion()
        {
           return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }

        public static bool IsSupportEnterprise()
        {
            return true;
        }

        /// <summary>
        /// Both arguments are ignored; the answer comes only from LicenseContext2.
        /// </summary>
        public static bool IsEnterpriseLicense(Type activatorType, string serverID)
        {
            return LicenseContext2.IsEnterpriseLicensed();
        }

        /// <summary>
        /// Returns the license's Type string when a non-trial license is activated or unlocked,
        /// otherwise an empty string. Trials are excluded by GetOriginalLicense. Exceptions from
        /// validation are not caught here.
        /// </summary>
        public static string GetActivatedOriginalLicenseName(Type activatorType, string serverID)
        {
            var license = GetOriginalLicense(activatorType, serverID) as SecureLicense;
            if (license == null)
                return string.Empty;
            return license.IsActivated || license.IsUnlocked ? license.Type : string.Empty;
        }

        /// <summary>
        /// Same flow as Deactivate, but it targets the license validated with trials disabled. A
        /// validation exception or failed cast is not caught, so it reaches the caller.
        /// </summary>
        public static void DeactivateOriginal(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            var sLicense = (SecureLicense)GetOriginalLicense(activatorType, serverID);

            if (sLicense != null)
            {   
                //deactive server
                try
                {
                    SecureLicenseProvider.TryDeactivateSimple(sLicense, null, activatorType, null);
                }
                catch (Exception e)
                {
                    PriradorTraceProvider.WriteToTrace("VLM: DeactivateOriginal failed " + e.ToString());                                       
                }
                sLicense.LicenseFile.Deactivate(false, true);
            }
            else
                RemoveLicenseFile(serverID, activatorType);
        }
        #endregion       

        #region Helper methods

        /// <summary>
        /// Plain validation with offline storage; the result is returned as object and the callers
        /// cast it.
        /// </summary>
        private static object GetLicenseBase(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            var context = new ValidationOptions
            {
                UseOfflineStorage = true,
                ServerID = serverID
            };

            return SecureLicenseProvider.Validate(null, activatorType, context);
        }

        /// <summary>
        /// Same as GetLicenseBase, but DisableTrials keeps trial licenses out of the result.
        /// </summary>
        private static object GetOriginalLicense(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            var context = new ValidationOptions
            {
                DisableTrials = true,
                UseOfflineStorage = true,
                ServerID = serverID
            };

            return SecureLicenseProvider.Validate(null, activatorType, context);
        }

        /// <summary>
        /// Picks the property key: the assembly major name, or the enterprise key when
        /// LicenseContext2 reports an enterprise licence. It returns the stored value as a string
        /// and throws when the server has no such property.
        /// </summary>
        private static string GetSECT(SPServer server)
        {
            var key = LicenseContext2.GetAssemblyMajorName();
            // licenses stored as ELicense type  have different key
            if (LicenseContext2.IsEnterpriseLicensed())
                key = "PriradorSoftwareEnterpriseLicense";

            if (PersistedStorage.IsPropertyExist(server, key))
                return server.Properties[key].ToString();
            throw new System.Exception("In target server license not exist");
        }

        /// <summary>
        /// Compares each farm server's Id, as a default-format Guid string (lower-case,
        /// hyphenated), with serverID, exactly and case-sensitively. If several match, the last one
        /// wins. It throws when none matches.
        /// </summary>
        private static SPServer GetSPServerFromServerID(string serverID)
        {
            SPServer server = null;
            foreach (SPServer sserver in SPFarm.Local.Servers)
            {
                if (sserver.Id.ToString() == serverID) server = sserver;
            }

            if (server == null)
                throw new System.Exception("Target server not found");
            return server;
        }

        /// <summary>
        /// Picks the key by the activator type's name ("ELicense"), while GetSECT picks it by
        /// LicenseContext2.IsEnterpriseLicensed. It throws when serverID names no farm server.
        /// </summary>
        private static void RemoveLicenseFile(string serverID, Type activatorType)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            var key = string.Empty;

            if (activatorType.Name.Equals("ELicense"))
            {
                key = "PriradorSoftwareEnterpriseLicense";
            }
            else
            {
                key = LicenseContext2.GetAssemblyMajorName();
            }

            PersistedStorage.RemoveProperty(GetSPServerFromServerID(serverID), key);
        }

        /// <summary>
        /// Traces the full exception. A NoLicenseException is replaced by a plain Exception
        /// carrying its joined validation messages; any other exception is returned as is.
        /// </summary>
        private static Exception ConvertException(Exception original)
        {
            PriradorTraceProvider.WriteToTrace(original.ToString());

            var exception = original as NoLicenseException;

            if (exception != null)
                return GetExceptionFromNoLicense(exception);

            return original;
        }

        /// <summary>
        /// Appends the message of each top-level record and of its direct sub-records, with no
        /// separator. A message is skipped when the text built so far already contains it. For
        /// example, records "A" (sub "B") and "A" (sub "C") give "ABC".
        /// </summary>
        private static Exception GetExceptionFromNoLicense(NoLicenseException noLicense)
        {
            var stringBuilder = new StringBuilder();

            foreach (ValidationRecord records in noLicense.ValidationRecords)
            {
                if (!stringBuilder.ToString().Contains(records.Message))
                    stringBuilder.Append(records.Message);

                foreach (ValidationRecord subRecords in records.SubRecords)
                {
                    if (!stringBuilder.ToString().Contains(subRecords.Message))
                        stringBuilder.Append(subRecords.Message);
                }

            }

            return new Exception(stringBuilder.ToString());
        }

        /// <summary>
        /// True when the key starts with either prefix, ignoring case; a null key throws.
        /// </summary>
        private static bool IsTrialKey(string licenseKey)
        {
            return licenseKey.StartsWith("SENT-", StringComparison.InvariantCultureIgnoreCase) ||
                   licenseKey.StartsWith("DENT-", StringComparison.InvariantCultureIgnoreCase);
        }

        #endregion
    }
}
