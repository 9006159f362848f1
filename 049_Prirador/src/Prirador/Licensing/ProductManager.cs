/*
 * Wraps a licensing library to query, register, activate and deactivate product licenses for
 * SharePoint farm servers, and to read registration details back from license text stored in
 * server properties. Most public methods build a LicenseOptions that carries the server ID and
 * forceRegistration, call SecureLicenseProvider.Validate with an activator type, and interpret the
 * SecureLicense that comes back. Failures are handled in one of three ways: turned into status
 * codes or -1, traced and swallowed, or rethrown through CreateExceptionDescription, which traces
 * them and flattens NoLicenseException messages. Reading stored details runs from server lookup to
 * property key choice, license file load, per-license decryption and then field extraction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Prirador.Licensing
{
    using ZaltaVex.Licensing.v3;
    using Microsoft.SharePoint.Administration;
    using Prirador.Licensing.Helpers;

    public static class ProductManager
    {
        /// <summary>
        /// Keys of the dictionary returned by GetLicenceActivateInfo; name, organization and email
        /// also index the license RegistrationInfo.
        /// </summary>
        private const string KEY_SERIAL_NUMBER = "sn";
        private const string KEY_MACHINE_ID = "mc";
        private const string KEY_NAME = "name";
        private const string KEY_ORGANIZATION = "organization";
        private const string KEY_EMAIL = "email";
        private const string KEY_PREFIX = "prefix";

        /// <summary>
        /// Loads the stored license text, decrypts each contained license in turn and returns
        /// details of the first one that has a serial key. The result is a five-item list ordered
        /// name, organization, serial key, email, serial-number prefix, or null when no license has
        /// a serial key. GetLicenceActivateInfo reads the list by these positions.
        /// </summary>
        private static List<string> ReadLicenceActivateInfo(string encryptedLicenseSample, string typeName)
        {
            var currentOrigin = GetVirtualLicenseOrigin(typeName);
            var key = new LicenseFile();
            key.LoadFromString(encryptedLicenseSample);

            foreach (SecureLicense securedLicense in key.Licenses)
            {
                Decrypt(securedLicense, currentOrigin);
                if (!String.IsNullOrEmpty(securedLicense.SerialKey))
                {
                    return new List<string>
                        {
                            securedLicense.RegistrationInfo[KEY_NAME],
                            securedLicense.RegistrationInfo[KEY_ORGANIZATION],
                            securedLicense.SerialKey,
                            securedLicense.RegistrationInfo[KEY_EMAIL],
                            securedLicense.SerialNumber.Prefix
                        };
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the type with the given simple name in the executing assembly and builds a license
        /// context for it. SingleOrDefault yields null when no type matches and throws when two or
        /// more share the name; the stack trace skips one frame, the frame of this method.
        /// </summary>
        private static SecureLicenseContext GetVirtualLicenseOrigin(string typeName)
        {
            Type type = System.Reflection.Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == typeName);

            SecureLicenseContext currentOrigin = new SecureLicenseContext(null, type, null, new LicenseOptions(), new System.Diagnostics.StackTrace(1, false));
            return currentOrigin;
        }

        /// <summary>
        /// Decrypts a license in place with the context's session key and cipher. This happens only
        /// when the sender is a SecureLicense, a session key exists, ArgumentGuard.IsMono() is true
        /// and the license is marked encrypted; in every other case it returns without changes.
        /// </summary>
        private static void Decrypt(object sender, SecureLicenseContext origin)
        {
            SecureLicense encryptedLicense = sender as SecureLicense;

            if (encryptedLicense == null || origin.sessionKey == null)
            {
                return;
            }

            if (!ArgumentGuard.IsMono() || encryptedLicense.IsEncrypted == false)
                return;

            byte[] data = null;

            try
            {
                using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
                {
                    rijndaelManaged.IV = new byte[16];
                    rijndaelManaged.Key = origin.sessionKey;
                    // The decrypted bytes go to DecryptAndLoad, and the finally block clears them
                    // whether loading succeeds or throws.
                    data = rijndaelManaged.CreateDecryptor().TransformFinalBlock(origin.encryptedCipher, 0, origin.encryptedCipher.Length);
                }

                encryptedLicense.DecryptAndLoad(data);
            }
            finally
            {
                if (data != null)
                    Array.Clear(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Validates with forced registration for the given server and returns whatever the
        /// provider returns; callers cast the result to SecureLicense, and exceptions from Validate
        /// propagate.
        /// </summary>
        private static object CheckLicense(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            var origin = new LicenseOptions()
                             {
                                 forceRegistration = true,
                                 serverID = serverID
                             };

            var license = SecureLicenseProvider.Validate(null, activatorType, origin);

            return license;
        }

        /// <summary>
        /// Same as CheckLicense but also sets ignoreCurrentLicensingState; the Original variants of
        /// the public methods use it.
        /// </summary>
        private static object CheckOriginalLicense(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            var origin = new LicenseOptions()
            {
                ignoreCurrentLicensingState = true,
                forceRegistration = true,
                serverID = serverID
            };

            var license = SecureLicenseProvider.Validate(null, activatorType, origin);

            return license;
        }

        /// <summary>
        /// Picks the server property that holds the license text and returns its string value: the
        /// enterprise key when LicenseManager2.IsLicensed() is true, otherwise the assembly-version
        /// key. Throws when the chosen property is absent, even if the other key exists.
        /// </summary>
        private static string GetLicenceKeyName(SPServer server)
        {
            var licenseKeyName = LicenseManager2.GetAssemblyVersionKey();
            const string enterpriseLicenseKeyName = "PriradorSoftwareEnterpriseLicense";

            var key = LicenseManager2.IsLicensed() ? enterpriseLicenseKeyName : licenseKeyName;

            if (PersistedStorage.IsPropertyExist(server, key))
                return server.Properties[key].ToString();

            throw new Exception("In target server license not exist");
        }

        /// <summary>
        /// Formats each farm server's Guid with ToString() and compares it to serverID as an exact
        /// string, so an ID written in another format or case does not match. Throws when nothing
        /// matches.
        /// </summary>
        private static SPServer GetServerById(string serverID)
        {
            SPServer actualServer = null;
            foreach (SPServer server in SPFarm.Local.Servers)
            {
                var serverObjCurrentId = server.Id;
                if (serverObjCurrentId.ToString() == serverID)
                    actualServer = server;
            }
            if (actualServer == null)
                throw new Exception("Target server not found");

            return actualServer;
        }

        /// <summary>
        /// Removes the stored license property for the server, using the same two keys that
        /// GetLicenceKeyName reads. Here the key is chosen by whether the activator type's name is
        /// exactly ELicense, not by LicenseManager2.IsLicensed().
        /// </summary>
        private static void DeleteLicense(string serverID, Type activatorType)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            var keyForRemove = string.Empty;

            if (activatorType.Name.Equals("ELicense"))
            {
                keyForRemove = "PriradorSoftwareEnterpriseLicense";
            }
            else
            {
                keyForRemove = LicenseManager2.GetAssemblyVersionKey();
            }

            PersistedStorage.RemoveProperty(GetServerById(serverID), keyForRemove);
        }

        /// <summary>
        /// Flattens every validation message and its nested exception messages into one Exception
        /// message, joined with no separator. A message is skipped when it already occurs anywhere
        /// in the text built so far; for example, given "expired", then "expired" again, then
        /// "red", only "expired" is kept, because "red" is inside it.
        /// </summary>
        private static Exception ConvertLicenseException(NoLicenseException ex)
        {
            var messages = new System.Text.StringBuilder();

            foreach (ValidationRecord v in ex.Validations)
            {
                if (!messages.ToString().Contains(v.Message))
                    messages.Append(v.Message);

                foreach (ValidationRecord ev in v.Exceptions)
                {
                    if (!messages.ToString().Contains(ev.Message))
                        messages.Append(ev.Message);
                }
            }

            return new Exception(messages.ToString());
        }

        /// <summary>
        /// Writes the full exception text to the trace, then returns a flattened plain Exception
        /// for a NoLicenseException and the same exception otherwise. Callers throw the result, so
        /// the flattened case keeps neither the original type nor its stack trace.
        /// </summary>
        private static Exception CreateExceptionDescription(Exception ex)
        {
            var me = ex.ToString();
            PriradorTraceProvider.Trace_SocialAggregator(me);

            var nex = ex as NoLicenseException;
            if (nex != null)
            {
                return ConvertLicenseException(nex);
            }

            return ex;
        }

        #region Public methods

        /// <summary>
        /// Maps the validated license to a status code, checking in this order: 0 when validation
        /// throws or yields no SecureLicense, 2 when encrypted, 1 when trial-limited, 2 when it has
        /// no custom serial, 4 when activated, otherwise 3. The order settles overlaps, so an
        /// encrypted trial license gives 2, not 1.
        /// </summary>
        public static int GetLicenseStatus(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            LicenseOptions origin = new LicenseOptions()
            {
                forceRegistration = true,
                serverID = serverID,
            };

            SecureLicense license;
            try
            {
                license = SecureLicenseProvider.Validate(null, activatorType, origin) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.Trace_SocialAggregator(ex.Message);
                return 0;
            }
            if (license == null)
                return 0;

            var l = license;
            if (l.IsEncrypted) return 2;
            if (l.HasTrialLimit) return 1;
            if (!l.HasCustomSerial) return 2;
            if (l.IsActivated) return 4;
            return 3;
        }

        /// <summary>
        /// Gets the remaining license time in days.
        /// If the license has no time limit or cannot be validated, returns -1.
        /// </summary>
        /// <param name="activatorType">Type of activation</param>
        /// <param name="serverID">Server Id</param>
        /// <returns>License time limit in day</returns>
        public static int GetLicenseTimeLimit(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            int timeLimit = -1;

            LicenseOptions origin = new LicenseOptions()
            {
                forceRegistration = true,
                serverID = serverID,
            };

            SecureLicense license = null;
            try
            {
                license = SecureLicenseProvider.Validate(null, activatorType, origin) as SecureLicense;
            }
            catch (Exception ex)
            {
                // A validation error is only traced, and timeLimit stays at -1.
                PriradorTraceProvider.Trace_SocialAggregator(ex.Message);
            }
            if (license != null)
            {
                ExpiryWatcher remaining = license.GetTimeRemaining();
                if (remaining != null)
                {
                    TimeSpan diffDate = remaining.RemainingTime;
                    // The cast truncates toward zero, so 2.9 remaining days gives 2 and less than
                    // one day gives 0.
                    timeLimit = (int)diffDate.TotalDays;
                }
            }

            return timeLimit;
        }

        /// <summary>
        /// When validation yields a license, it goes to TryValidate, any failure there is only
        /// traced, and the license's source file is then logged with logLicensingStatus(false,
        /// true). When no license comes back, the stored license property for the server is removed
        /// instead. Errors thrown by CheckLicense itself are not caught.
        /// </summary>
        public static void Deactivate(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            SecureLicense license = CheckLicense(activatorType, serverID) as SecureLicense;

            if (license != null)
            {
                try
                {
                    SecureLicenseProvider.TryValidate(license, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.Trace_SocialAggregator("VLM: Deactivate failed " + ex.ToString());
                }

                license.SourceFile.logLicensingStatus(false, true);

            }
            else
            {
                DeleteLicense(serverID, activatorType);
            }
        }

        /// <summary>
        /// Copies the recognised entries of inputInfo into the registration attributes, storing sn
        /// as serialNumber and skipping absent keys, then validates with offline registration.
        /// Returns whether a license came back; errors are rethrown through
        /// CreateExceptionDescription.
        /// </summary>
        public static bool Register(Type activatorType, Dictionary<string, string> inputInfo, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (inputInfo == null)
                throw new ArgumentNullException("inputInfo");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            var origin = new LicenseOptions()
                            {
                                serverID = serverID,
                                offlineRegistration = true,
                                forceRegistration = true
                            };

            if (inputInfo.ContainsKey("name"))
                origin.attr["name"] = inputInfo["name"];

            if (inputInfo.ContainsKey("organization"))
                origin.attr["organization"] = inputInfo["organization"];

            if (inputInfo.ContainsKey("sn"))
                origin.attr["serialNumber"] = inputInfo["sn"];

            if (inputInfo.ContainsKey("email"))
                origin.attr["email"] = inputInfo["email"];

            try
            {
                var license = SecureLicenseProvider.Validate(null, activatorType, origin);
                return license != null;
            }
            catch (Exception ex)
            {
                throw CreateExceptionDescription(ex);
            }
        }

        /// <summary>
        /// A license still under a trial limit counts as a failure. The "Activation failed"
        /// exception is thrown inside the try, so it also passes through CreateExceptionDescription
        /// and gets traced; the method either returns true or throws.
        /// </summary>
        public static bool ActivateByCode(Type activatorType, string activateCode, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(activateCode))
                throw new ArgumentNullException("activateCode");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            var origin = new LicenseOptions()
                             {
                                 serverID = serverID,
                                 activationCode = activateCode,
                                 forceRegistration = true
                             };

            try
            {
                var license = SecureLicenseProvider.Validate(null, activatorType, origin) as SecureLicense;

                if (license == null || license.HasTrialLimit)
                    throw new Exception("Activation failed");

                return true;
            }
            catch (Exception ex)
            {
                throw CreateExceptionDescription(ex);
            }
        }

        /// <summary>
        /// Gathers the stored registration details for a server: finds the server, reads its
        /// license text, extracts the details of the first license with a serial key and adds the
        /// server's hardware profile text as the machine ID. Some license in the text must have a
        /// serial key, because the indexing below needs a non-null list from
        /// ReadLicenceActivateInfo.
        /// </summary>
        public static Dictionary<string, string> GetLicenceActivateInfo(string serverID, string typeName)
        {
            Dictionary<string, string> licInfo = new Dictionary<string, string>();

            SPServer server = GetServerById(serverID);

            var license = GetLicenceKeyName(server);

            var activateInfo = ReadLicenceActivateInfo(license, typeName);

            // These positions follow the list order built in ReadLicenceActivateInfo.
            licInfo.Add(KEY_NAME, activateInfo[0]);
            licInfo.Add(KEY_ORGANIZATION, activateInfo[1]);
            licInfo.Add(KEY_SERIAL_NUMBER, activateInfo[2]);
            licInfo.Add(KEY_EMAIL, activateInfo[3]);
            licInfo.Add(KEY_PREFIX, activateInfo[4]);
            licInfo.Add(KEY_MACHINE_ID, new HardwareProfile(server).Text);

            return licInfo;
        }

        /// <summary>
        /// Returns the same hardware profile text that GetLicenceActivateInfo stores under mc.
        /// </summary>
        public static string GetMachineKey(string serverID)
        {
            var server = GetServerById(serverID);
            return new HardwareProfile(server).Text;
        }

        /// <summary>
        /// Same flow as ActivateByCode, but asks the provider for online activation instead of
        /// supplying a code.
        /// </summary>
        public static bool ActivateOnline(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            var origin = new LicenseOptions()
            {
                serverID = serverID,
                doOnlineActivation = true,
                forceRegistration = true
            };

            try
            {
                var license = SecureLicenseProvider.Validate(null, activatorType, origin) as SecureLicense;

                if (license == null || license.HasTrialLimit)
                    throw new Exception("Activation failed");

                return true;
            }
            catch (Exception ex)
            {
                throw CreateExceptionDescription(ex);
            }
        }

        /// <summary>
        /// Lists the serial-number prefixes of each license in the named type's license file that
        /// unlocks by serial, decrypting each license first. Duplicates are kept, and the order
        /// follows the file.
        /// </summary>
        public static List<string> GetLicensePrefixes(string typeName)
        {
            var currentOrigin = GetVirtualLicenseOrigin(typeName);

            Type type = System.Reflection.Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == typeName);

            // GetVirtualLicenseOrigin has already run the same lookup, so an ambiguous name throws
            // there before this check.
            if (type == null)
                throw new NullReferenceException("GetLicensePrefixes: type null");

            var key = SecureLicenseProvider.LoadLicenseFile(type);

            var prefixList = new List<string>();

            foreach (SecureLicense securedLicense in key.Licenses)
            {
                Decrypt(securedLicense, currentOrigin);
                if (!securedLicense.UnlockBySerial)
                    continue;

                prefixList.Add(securedLicense.SerialNumber.Prefix);
            }

            return prefixList;
        }

        public static string GetProductVersion()
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // Reads the file version resource of the executing assembly's file on disk, which can
            // differ from the assembly version.
            var myFileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location);

            // Obtain the actual file version.
            return myFileVersionInfo.FileVersion;
        }

        /// <summary>
        /// Reports enterprise support unconditionally.
        /// </summary>
        public static bool IsSupportEnterprise()
        {
            return true;
        }

        /// <summary>
        /// Ignores both arguments and reports only LicenseManager2.IsLicensed().
        /// </summary>
        public static bool IsEnterpriseLicense(Type activatorType, string serverID)
        {
            return LicenseManager2.IsLicensed();
        }

        /// <summary>
        /// Returns the license type name only when the license, found while ignoring the current
        /// licensing state, is activated or has a custom serial; otherwise returns an empty string.
        /// CheckOriginalLicense performs the argument checks.
        /// </summary>
        public static string GetActivatedOriginalLicenseName(Type activatorType, string serverID)
        {
            SecureLicense license = CheckOriginalLicense(activatorType, serverID) as SecureLicense;

            if (license != null && (license.IsActivated || license.HasCustomSerial))
            {
                return license.LicenseType;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Mirrors Deactivate, but finds the license with CheckOriginalLicense.
        /// </summary>
        public static void DeactivateOriginal(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            SecureLicense license = CheckOriginalLicense(activatorType, serverID) as SecureLicense;

            if (license != null)
            {

                try
                {
                    SecureLicenseProvider.TryValidate(license, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.Trace_SocialAggregator("VLM: DeactivateOriginal failed " + ex.ToString());
                }

                license.SourceFile.logLicensingStatus(false, true);

            }
            else
            {
                DeleteLicense(serverID, activatorType);
            }
        }

        #endregion
    }
}
