/*
 * Wraps the licensing library's License.Validate and License.Deactivate calls for SharePoint
 * servers that are identified by a server ID. It provides status, time limit, registration,
 * activation by code or online, deactivation, and lookups of registration details. Each
 * LicenseRequest passed to Validate carries the server ID as the machine code and sets
 * AssignLicenseIfPossible. Failures during registration and activation go through
 * TranslateException, which traces them and merges the validation records of a NoLicenseException
 * into one message. When deactivation finds no license, it deletes the license property from the
 * matching farm server. To read registration details, it loads the license text stored on that
 * server, decrypts licenses that are still encrypted, and returns the fields of the first license
 * that has a serial number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ZaltaVex.Licensing.v3;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;

namespace Prirador.Licensing
{

    /// <summary>
    /// Class which provide methods for activation and register product using AdvancedGrid
    /// </summary>
    public static class ProductManager
    {

        #region Strings

        /// <summary>
        /// Keys shared by the dictionary passed to Register and the dictionary returned by
        /// GetLicenceActivateInfo. The name, organization and email keys also index a license's
        /// RegistrationInfo.
        /// </summary>
        private const string InputInfoSn = "sn";
        private const string InputInfoMc = "mc";
        private const string InputInfoName = "name";
        private const string InputInfoOrganization = "organization";
        private const string InputInfoEmail = "email";
        private const string InputInfoPrefix = "prefix";
        #endregion
        #region Methods

        /// <summary>
        /// For internal purpose activate by Serial number
        /// </summary>
        private static List<string> ActivateCanUnlockedBySerial(string trialValue, string typeName)
        {
            // Builds a decryption context for the named type, then loads the serialized license
            // text into a LicenseFile so its licenses can be walked in file order.
            var license = CreateLicenseContext(typeName);
            var file = new LicenseFile();
            file.Load(trialValue);

            foreach (SecureLicense item in file.Licenses)
            {
                LicenseDecryptionHelper(item, license);
                // Decryption runs before the check because a license that is still encrypted may
                // not expose its serial number. Licenses with an empty serial number are skipped.
                if (!string.IsNullOrEmpty(item.SerialNumber))
                {
                    // The order is name, organization, serial number, email, prefix.
                    // GetLicenceActivateInfo reads this list by position, so the two must stay in
                    // step.
                    return new List<string>() { item.RegistrationInfo[InputInfoName], item.RegistrationInfo[InputInfoOrganization], item.SerialNumber, item.RegistrationInfo[InputInfoEmail], item.SerialNumberInfo.Prefix };
                }

            }
            // Null when no license in the file has a serial number.
            return null;
        }

        /// <summary>
        /// Returns every type in the assembly. When some types fail to load, GetTypes throws
        /// ReflectionTypeLoadException, and the types that did load are taken from its Types array
        /// with the null entries dropped.
        /// </summary>
        private static IEnumerable<Type> GetLoadableTypes(this Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        private static ProtectedLicenseContext CreateLicenseContext(string typeName)
        {
            // The type is matched by short name only. SingleOrDefault gives null when nothing
            // matches and throws when two types in different namespaces share the name. A null
            // type is passed on to the context as is.
            var type = Assembly.GetExecutingAssembly().GetLoadableTypes().SingleOrDefault(t => t.Name == typeName);
            // The StackTrace skips this frame and collects no file information. The context
            // created here supplies masterKey and dataCipherA to LicenseDecryptionHelper.
            var license = new ProtectedLicenseContext(null, type, null, new LicenseRequest(), new StackTrace(1, false));

            return license;
        }

        /// <summary>
        /// Decrypts a SecureLicense in place only when three conditions hold: the context has a
        /// master key, Guard allows encrypted decoding, and the license is still encrypted. Any
        /// other object, or a license that fails one of these checks, is left untouched.
        /// </summary>
        private static void LicenseDecryptionHelper(object lic, ProtectedLicenseContext license)
        {
            SecureLicense sl = lic as SecureLicense;
            if (sl != null)
            {
                if (license.masterKey != null)
                {
                    if (Guard.AllowEncryptedDecode())
                    {
                        if (sl.IsStillEncrypted)
                        {
                            byte[] licFileData = null;
                            try
                            {
                                using (RijndaelManaged rcsp = new RijndaelManaged())
                                {
                                    // Decrypts the context's dataCipherA with its master key and a
                                    // fixed 16-byte IV, then hands the resulting bytes to the
                                    // license through SetDecryptedData.
                                    rcsp.IV = new byte[16];
                                    rcsp.Key = license.masterKey;
                                    licFileData = rcsp.CreateDecryptor().TransformFinalBlock(license.dataCipherA, 0, license.dataCipherA.Length);
                                }
                                sl.SetDecryptedData(licFileData);
                            }
                            finally
                            {
                                // The plain buffer is wiped in finally even when SetDecryptedData
                                // throws. If decryption itself failed, the buffer is still null
                                // and nothing is cleared.
                                if (licFileData != null)
                                    Array.Clear(licFileData, 0, licFileData.Length);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// For internal purpose validates the license by activator type and assign it if it possible
        /// </summary>
        private static object ValidateByActivatorType(Type activatorType, string serverID)
        {
            // Validates with assignment enabled for the given server ID and returns the library's
            // result typed as object, which callers cast to SecureLicense.
            if (activatorType == null)
            {
                throw new ArgumentNullException(nameof(activatorType));
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException(nameof(serverID));
            }
            var activationParameters = new LicenseRequest()
            {
                AssignLicenseIfPossible = true,
                MachineCode = serverID
            };
            return License.Validate(null, activatorType, activationParameters);
        }


        /// <summary>
        /// For internal purpose validates the license by activator type and assign original license if it possible
        /// </summary>
        private static object ValidateByActivatorTypeOriginal(Type activatorType, string serverID)
        {
            // Same as ValidateByActivatorType, except that the request also sets
            // UseOriginalLicense.
            if (activatorType == null)
            {
                throw new ArgumentNullException(nameof(activatorType));
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException(nameof(serverID));
            }
            var activationParameters = new LicenseRequest()
            {
                UseOriginalLicense = true,
                AssignLicenseIfPossible = true,
                MachineCode = serverID
            };
            return License.Validate(null, activatorType, activationParameters);
        }

        private static string GetLicenseStringFromProperty(SPServer server)
        {
            // The property key defaults to the root license key from Utilities and is replaced by
            // the fixed enterprise key when Utilities reports an enterprise install. The method
            // throws when the server has no property under the chosen key.
            string lickey = Utilities.GetRootLicKey();
            if (Utilities.GetIsEnterprise())
            {
                lickey = "PriradorSoftwareEnterpriseLicense";
            }
            if (PersistedStorage.IsPropertyExist(server, lickey))
            {
                return server.Properties[lickey].ToString();
            }
            throw new Exception("In target server license not exist");
        }

        private static SPServer GetOtherServerByMachineCode(string machineCode)
        {
            SPServer server = null;
            // Compares the string form of each farm server's Id with the machine code. The loop
            // does not stop at a match, so the last matching server is kept, and no match at all
            // ends in an exception.
            foreach (SPServer item in SPFarm.Local.Servers)
            {
                if (item.Id.ToString() == machineCode)
                {
                    server = item;
                }
            }
            if (server == null)
            { 
                throw new Exception("Target server not found");
            }
            return server;
        }

        private static void CleanLicenseByActivatorType(string serverID, Type activatorType)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException(nameof(activatorType));
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException(nameof(serverID));
            }

            string lickey = string.Empty;
            // The key depends on the activator type's short name: a type named ELicense maps to
            // the enterprise key, and any other name maps to the root license key.
            // GetLicenseStringFromProperty decides by Utilities.GetIsEnterprise instead.
            if (activatorType.Name.Equals("ELicense"))
            {
                lickey = "PriradorSoftwareEnterpriseLicense";
            }
            else
            {
                lickey = Utilities.GetRootLicKey();
            }

            // The server lookup throws when no farm server has this ID. The removal saves the
            // server even when the key was absent.
            PersistedStorage.RemoveProperty(GetOtherServerByMachineCode(serverID), lickey);
        }

        private static Exception BuildNoLicenseException(NoLicenseException exception)
        {
            // Joins the messages of every validation record and its direct sub-records into one
            // message with no separators. A message is skipped when its text already appears in
            // what has been gathered. Example: record "A" with sub-record "B", followed by another
            // record "A", gives "AB".
            StringBuilder messages = new StringBuilder();
            foreach (ValidationRecord record in exception.ValidationRecords)
            {
                if (!messages.ToString().Contains(record.Message))
                {
                    messages.Append(record.Message);
                }
                foreach (ValidationRecord subRecord in record.SubRecords)
                {
                    if (!messages.ToString().Contains(subRecord.Message))
                    {
                        messages.Append(subRecord.Message);
                    }
                }
            }
            return new Exception(messages.ToString());
        }

        private static Exception TranslateException(Exception exception)
        {
            // Every exception is traced in full first. Only a NoLicenseException is replaced; any
            // other exception is returned unchanged, so the caller's throw passes it on.
            PriradorTraceProvider.WriteLicensingTrace(exception.ToString());
            NoLicenseException noLicenseException = exception as NoLicenseException;
            if (noLicenseException != null)
            {
                return BuildNoLicenseException(noLicenseException);
            }
            return exception;
        }

        #endregion

        #region Public Static Methods

        /// <summary>
        /// Retrieves license status: 0 - none, 1 - trial, 2 - locked, 3 - unlocked, 4 - activated
        /// </summary>
        /// <param name="activatorType">License activator type</param>
        /// <param name="serverID">Server ID from AdvancedGrid</param>
        public static int GetLicenseStatus(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException(nameof(activatorType));
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException(nameof(serverID));
            }
            var activationParameters = new LicenseRequest()
            {
                AssignLicenseIfPossible = true,
                MachineCode = serverID
            };
            SecureLicense sl;
            try
            {
                // Errors from validation are not thrown to the caller. They are traced and
                // reported as 0, the same value as no license.
                sl = License.Validate(null, activatorType, activationParameters);
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
                return 0;
            }
            if (sl == null)
            {
                return 0;
            }
            // The order of the checks decides the code. A license that is still encrypted reports
            // 2 even if it is a trial, and trial is tested before locked. A non-trial license that
            // is unlocked but not activated reports 3.
            if (sl.IsStillEncrypted)
            {
                return 2;
            }
            if (sl.IsTrial)
            {
                return 1;
            }
            if (!sl.IsUnlocked)
            {
                return 2;
            }
            if (sl.IsActivated)
            {
                return 4;
            }
            return 3;
        }

        /// <summary>
        /// Retrieves license time limit in days, -1 if there is none
        /// </summary>
        /// <param name="activatorType">License activator type</param>
        /// <param name="serverID">Server ID from AdvancedGrid</param>
        public static int GetLicenseTimeLimit(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException(nameof(activatorType));
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException(nameof(serverID));
            }
            // The value -1 remains when validation throws, when it returns null, or when the
            // license has no time limit.
            int days = -1;
            var activationParameters = new LicenseRequest()
            {
                AssignLicenseIfPossible = true,
                MachineCode = serverID
            };
            SecureLicense sl = null;
            try
            {
                sl = License.Validate(null, activatorType, activationParameters);
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace(ex.Message);
            }
            if (sl != null)
            {
                var timeLimit = sl.GetTimeLimit();
                if (timeLimit != null)
                {
                    // The cast truncates, so a limit of 29.9 days reports 29.
                    days = (int)timeLimit.Duration.TotalDays;
                }
            }
            return days;
        }

        /// <summary>
        /// Deactivate license by license activator type
        /// </summary>
        /// <param name="activatorType">License activator type</param>
        /// <param name="serverID">Server ID from AdvancedGrid</param>
        public static void Deactivate(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException(nameof(activatorType));
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException(nameof(serverID));
            }

            SecureLicense sl = null;
            try
            {
                // Errors from validation are ignored here, so a license that cannot be validated
                // falls through to the property cleanup at the end.
                sl = (SecureLicense)ValidateByActivatorType(activatorType, serverID); // calls also Assign
            }
            catch
            {
            }

            if (sl != null)
            {
                try
                {
                    // A failed deactivation by the library is only traced. The license file is
                    // still saved and the method returns without the cleanup branch.
                    License.Deactivate(sl, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteLicensingTrace($"VLM: Deactivate failed {ex.ToString()}");
                }
                sl.LicenseFile.Save(false, true);
                return;
            }
            // Reached only when no license was returned. The stored license property is removed
            // from the matching farm server instead.
            CleanLicenseByActivatorType(serverID, activatorType);
        }

        /// <summary>
        /// Register license with inputInfo dictionary: name, organization, serialnumber, prefix, email
        /// </summary>
        /// <param name="activatorType">License activator type</param>
        /// <param name="inputInfo">InputInfo Dictionary</param>
        /// <param name="serverID">Server ID from AdvancedGrid</param>
        public static bool Register(Type activatorType, Dictionary<string, string> inputInfo, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException(nameof(activatorType));
            }
            if (inputInfo == null)
            {
                throw new ArgumentNullException(nameof(inputInfo));
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException(nameof(serverID));
            }
            var activationParameters = new LicenseRequest()
            {
                MachineCode = serverID,
                NoUI = true,
                AssignLicenseIfPossible = true
            };
            // Only keys present in inputInfo are copied. The sn value is stored under serialNumber
            // in RegInfo, and the prefix key is not copied at all.
            if (inputInfo.ContainsKey(InputInfoName))
            {
                activationParameters.RegInfo[InputInfoName] = inputInfo[InputInfoName];
            }
            if (inputInfo.ContainsKey(InputInfoOrganization))
            {
                activationParameters.RegInfo[InputInfoOrganization] = inputInfo[InputInfoOrganization];
            }
            if (inputInfo.ContainsKey(InputInfoSn))
            {
                activationParameters.RegInfo["serialNumber"] = inputInfo[InputInfoSn];
            }
            if (inputInfo.ContainsKey(InputInfoEmail))
            {
                activationParameters.RegInfo[InputInfoEmail] = inputInfo[InputInfoEmail];
            }
            try
            {
                var result = License.Validate(null, activatorType, activationParameters);

                // True when Validate returns a license and false when it returns null. Validation
                // errors are translated and thrown.
                return result != null;
            }
            catch (Exception e)
            {
                throw TranslateException(e);
            }
        }


        /// <summary>
        /// Activates license by license activator type and activate code
        /// </summary>
        /// <param name="activatorType">License activator type</param>
        /// <param name="activateCode">Activation code received from developer</param>
        /// <param name="serverID">Server ID from AdvancedGrid</param>
        public static bool ActivateByCode(Type activatorType, string activateCode, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException(nameof(activatorType));
            }
            if (string.IsNullOrEmpty(activateCode))
            {
                throw new ArgumentNullException(nameof(activateCode));
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException(nameof(serverID));
            }
            LicenseRequest parms = new LicenseRequest()
            {
                MachineCode = serverID,
                ActivationCode = activateCode,
                AssignLicenseIfPossible = true
            };

            try
            {
                var result = (SecureLicense)License.Validate(null, activatorType, parms);

                // A null result, or a license that is still a trial, counts as a failed
                // activation. That exception also passes through the catch below and is traced
                // before being thrown again.
                if (result == null || result.IsTrial)
                {
                    throw new Exception("Activation failed");
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                throw TranslateException(e);
            }
        }

        /// <summary>
        /// Retrieves RegistrationInfo.
        /// </summary>
        /// <param name="serverID">Server ID from AdvancedGrid</param>
        /// <param name="typeName">Associated type</param>
        public static Dictionary<string, string> GetLicenceActivateInfo(string serverID, string typeName)
        {
            // Locates the server by ID and reads its stored license text, then takes the
            // registration details from the first license with a serial number. The machine code
            // computed for that server is added last. Missing servers and missing license
            // properties throw.
            Dictionary<string, string> inputInfo = new Dictionary<string, string>();

            SPServer targetServer = GetOtherServerByMachineCode(serverID);
            var serializedLicense = GetLicenseStringFromProperty(targetServer);

            List<string> licInfo = ActivateCanUnlockedBySerial(serializedLicense, typeName);
            // These indexes follow the order set in ActivateCanUnlockedBySerial.
            inputInfo.Add(InputInfoName, licInfo[0]);
            inputInfo.Add(InputInfoOrganization, licInfo[1]);
            inputInfo.Add(InputInfoSn, licInfo[2]);
            inputInfo.Add(InputInfoEmail, licInfo[3]);
            inputInfo.Add(InputInfoPrefix, licInfo[4]);

            // The mc entry comes from a MachineCode built for the same server that was looked up
            // above.
            var mCode = new MachineCode(targetServer);
            inputInfo.Add(InputInfoMc, mCode.MC);

            return inputInfo;
        }

        /// <summary>
        /// Retrieves Machine Key by server name 
        /// </summary>
        /// <param name="serverID">Server ID from AdvancedGrid</param>
        public static string GetMachineKey(string serverID)
        {
            // Throws when no farm server matches the ID, through the server lookup.
            var server = GetOtherServerByMachineCode(serverID);
            return new MachineCode(server).MC;
        }

        /// <summary>
        /// Activate online
        /// </summary>
        /// <param name="activatorType">License activator type</param>
        /// <param name="serverID">Server ID from AdvancedGrid</param>
        public static bool ActivateOnline(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException(nameof(activatorType));
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException(nameof(serverID));
            }
            // Follows the same flow as ActivateByCode but requests online activation instead of
            // supplying an activation code.
            LicenseRequest parms = new LicenseRequest()
            {
                MachineCode = serverID,
                OnlineActivation = true,
                AssignLicenseIfPossible = true
            };

            try
            {
                var result = (SecureLicense)License.Validate(null, activatorType, parms);

                if (result == null || result.IsTrial)
                {
                    throw new Exception("Activation failed");
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                throw TranslateException(e);
            }
        }

        //for licenses based on prefixes
        /// <summary>
        /// Get license prefixes
        /// </summary>
        /// <param name="typeName">Stripped Type Name in License File</param>
        public static List<string> GetLicensePrefixes(string typeName)
        {
            // A decryption context is built first from the same short-name lookup. When the type
            // is missing, the explicit check below throws a NullReferenceException.
            var license = CreateLicenseContext(typeName);
            var registrator = Assembly.GetExecutingAssembly().GetLoadableTypes().SingleOrDefault(t => t.Name == typeName);
            if (registrator == null)
            {
                throw new NullReferenceException("GetLicensePrefixes: type null");
            }
            var file = License.OpenLicenseFile(registrator);
            var list = new List<string>();
            // Each license is decrypted when possible, and the serial prefix of every license that
            // can be unlocked by serial is collected. Order and duplicates follow the license
            // file.
            foreach (SecureLicense lic in file.Licenses)
            {
                LicenseDecryptionHelper(lic, license);
                if (lic.CanUnlockBySerial)
                {

                    list.Add(lic.SerialNumberInfo.Prefix);
                }
            }
            return list;
        }

        public static String GetProductVersion()
        {
            // Returns the file version read from the assembly file on disk, which can differ from
            // the assembly's version attribute.
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }

        /// <summary>
        /// IsSupportEnterprise API provide information about licenses type
        /// </summary>
        public static bool IsSupportEnterprise()
        {
            // Always true.
            return true;
        }

        /// <summary>
        /// IsEnterpriseLicense API provide information about licenses type
        /// </summary>
        /// <param name="activatorType">License activator type</param>
        /// <param name="serverID">Server ID from AdvancedGrid</param>
        public static bool IsEnterpriseLicense(Type activatorType, string serverID)
                {
            // Both arguments are ignored; the answer comes only from Utilities.GetIsEnterprise.
            return Utilities.GetIsEnterprise();
        }


        /// <summary>
        /// API to provide information about original license
        /// </summary>
        /// <param name="activatorType">License activator type</param>
        /// <param name="serverID">Server ID from AdvancedGrid</param>
        public static string GetActivatedOriginalLicenseName(Type activatorType, string serverID)
        {
            // This method has no argument checks of its own. ValidateByActivatorTypeOriginal
            // throws ArgumentNullException for a null type or an empty server ID, and its
            // validation errors reach the caller.
            SecureLicense sl = ValidateByActivatorTypeOriginal(activatorType, serverID) as SecureLicense; // calls also Assign

            if (sl == null)
            {
                return string.Empty;
            }
            // The license's Type name is returned when the license is activated or unlocked; in
            // every other case the result is an empty string.
            if (sl.IsActivated || sl.IsUnlocked)
            {
                return sl.Type;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// DeactivateOriginal
        /// </summary>
        /// <param name="activatorType">License activator type</param>
        /// <param name="serverID">Server ID from AdvancedGrid</param>
        public static void DeactivateOriginal(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException(nameof(activatorType));
            }
            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException(nameof(serverID));
            }

          // Unlike in Deactivate, validation errors here are not caught, so they reach the caller
          // before any cleanup can run.
          SecureLicense sl = (SecureLicense)ValidateByActivatorTypeOriginal(activatorType, serverID); // calls also Assign
            if (sl != null)
            {
                try
                {
                    License.Deactivate(sl, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteLicensingTrace($"VLM: DeactivateOriginal failed {ex.ToString()}");
                }
                sl.LicenseFile.Save(false, true);
                return;
            }
            // Uses the same fallback as Deactivate when validation returns no license.
            CleanLicenseByActivatorType(serverID, activatorType);
        }
        #endregion

    }
}
