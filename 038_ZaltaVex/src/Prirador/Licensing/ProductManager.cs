/*
 * Manages product licenses on SharePoint farm servers by building LicenseRequest objects for an
 * activator type and a server ID, passing them to LicenseValidator.Validate and reading the
 * returned SecureLicense. Status and remaining-days queries trace failures and return fallback
 * values. Registration and activation trace failures and rethrow them, turning a
 * NoLicenseException into a plain exception that carries its joined validation messages. Stored
 * license text is read from a server property, decrypted per license with a LicenseContext built
 * by reflection, and read for registration details. The class keeps no state of its own between
 * calls.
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
    /// Provide managment of torberel product licenses
    /// </summary>
    public static class ProductManager
    {
        /// <summary>
        /// These constants double as keys of the dictionaries that Register reads and
        /// GetLicenceActivateInfo returns; FieldMachineKey matches the literal "mc" used there.
        /// </summary>
        private const string FieldSerialNumber     = "sn";
        private const string FieldMachineKey       = "mc";
        private const string FieldName             = "name";
        private const string FieldOrg              = "organization";
        private const string FieldEmail            = "email";
        private const string FieldPrefix           = "prefix";

        /// <summary>
        /// Loads the stored license text into a LicenseFile and decrypts each license in turn.
        /// Returns details of the first license with a non-empty serial number, or null when none
        /// has one. The list order is name, organization, serial, email, prefix, because
        /// GetLicenceActivateInfo reads the entries by position 0 to 4.
        /// </summary>
        private static List<string> GetOriginalLocalLicenseActivateInfo(string targetLicense, string activatorType)
        {
            var instance = new LicenseFile();
            var licenseCollection = GetLicenseCollectionInstance(activatorType);

            instance.ఞ(targetLicense);

            foreach (SecureLicense license in instance.Licenses)
            {
                DecryptLicense(license, licenseCollection);

                if (!string.IsNullOrEmpty(license.SerialNumber))
                {
                    return new List<string>
                    {
                        license.RegistrationInfo[FieldName],
                        license.RegistrationInfo[FieldOrg],
                        license.SerialNumber,
                        license.RegistrationInfo[FieldEmail],
                        license.SerialNumberInfo.Prefix
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the activator type by simple name among this assembly's types. SingleOrDefault
        /// yields null when no type matches and throws InvalidOperationException when two types
        /// share the name. The StackTrace skips this method's own frame.
        /// </summary>
        private static LicenseContext GetLicenseCollectionInstance(string activatorType)
        {
            var type = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == activatorType);

            return new LicenseContext((System.ComponentModel.LicenseContext)null, type, null, new LicenseRequest(), new StackTrace(1, false));
        }

        /// <summary>
        /// Does nothing unless the object is a SecureLicense, collection.nc is set,
        /// ArgumentChecker.ఋ() returns true and the license is still encrypted.
        /// </summary>
        private static void DecryptLicense(object license, LicenseContext collection)
        {
            var secureLicense = license as SecureLicense;
            if (secureLicense == null || collection.nc == null) return;

            if (ArgumentChecker.ఋ() && secureLicense.IsStillEncrypted)
            {
                byte[] compressedLicense = null;
                try
                {
                    using (var aes = new RijndaelManaged())
                    {
                        aes.IV = new byte[16];
                        aes.Key = collection.nc;
                        // Decrypts the whole of collection.my with collection.nc as the key, then
                        // hands the resulting bytes to the license.
                        compressedLicense = aes.CreateDecryptor().TransformFinalBlock(collection.my, 0, collection.my.Length);
                    }

                    secureLicense.క(compressedLicense);
                }
                finally
                {
                    // The plaintext buffer is cleared in the finally block, so the bytes are wiped
                    // even when క throws.
                    if (compressedLicense != null) { Array.Clear(compressedLicense, 0, compressedLicense.Length); }
                }
            }
        }

        /// <summary>
        /// Validates with a request carrying only ఏ and the server ID; GetOriginalActivator builds
        /// the same request with ఘ set as well.
        /// </summary>
        private static object GetActivator(Type activatorType, string serverID)
        {
            if (activatorType == null) { throw new ArgumentNullException(nameof(activatorType)); }
            if (string.IsNullOrEmpty(serverID)) { throw new ArgumentNullException(nameof(serverID)); }

            var memoryLicense = new LicenseRequest()
            {
                ఏ = true,
                గ = serverID,
            };

            return LicenseValidator.Validate(null, activatorType, memoryLicense);
        }

        private static object GetOriginalActivator(Type activatorType, string serverID)
        {
            if (activatorType == null) { throw new ArgumentNullException(nameof(activatorType)); }
            if (string.IsNullOrEmpty(serverID)) { throw new ArgumentNullException(nameof(serverID)); }

            var memoryLicense = new LicenseRequest()
            {
                ఘ = true,
                ఏ = true,
                గ = serverID
            };

            return LicenseValidator.Validate(null, activatorType, memoryLicense);
        }

        /// <summary>
        /// Takes the property name from df.asr(), or the fixed enterprise name when df.asp() is
        /// true, and returns that server property as text. A missing property throws.
        /// </summary>
        private static string GetLicense(SPServer targetServer)
        {
            var storageName = df.asr();
            if (df.asp())
            {
                storageName = "TorbeRelEnterpriseLicense";
            }

            if (PersistedStorage.IsPropertyExist(targetServer, storageName))
            {
                return targetServer.Properties[storageName].ToString();
            }

            throw new Exception("In target server license not exist");
        }

        /// <summary>
        /// Compares each farm server's Guid in its default lowercase hyphenated form, so the ID
        /// must be given in that form. Throws when no server matches.
        /// </summary>
        private static SPServer GetTargetServer(string serverID)
        {
            SPServer targetServer = null;
            foreach (var server in SPFarm.Local.Servers)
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

        private static void RemoveLicenseProperty(string serverID, Type activatorType)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException(nameof(activatorType));
            }

            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException(nameof(serverID));
            }

            var storageName = string.Empty;
            // GetLicense chooses the enterprise property by asking df.asp(). Here it is chosen
            // only when the activator type is named exactly "ELicense"; every other type removes
            // the property named by df.asr().
            if (activatorType.Name.Equals("ELicense"))
            {
                storageName = "TorbeRelEnterpriseLicense";
            }
            else
            {
                storageName = df.asr();
            }

            PersistedStorage.RemoveProperty(GetTargetServer(serverID), storageName);
        }

        /// <summary>
        /// Joins the messages of every validation record and its direct sub-records with no
        /// separator. Any message already contained in the text built so far is skipped. For
        /// example, "License expired." followed by "expired." keeps only the first, because the
        /// second is a substring of it.
        /// </summary>
        private static Exception GetValidationException(NoLicenseException noLicException)
        {
            var sb = new StringBuilder();

            foreach (ValidationRecord item in noLicException.ValidationRecords)
            {
                if (!sb.ToString().Contains(item.Message))
                {
                    sb.Append(item.Message);
                }

                foreach (ValidationRecord subRecord in item.SubRecords)
                {
                    if (!sb.ToString().Contains(subRecord.Message))
                    {
                        sb.Append(subRecord.Message);
                    }
                }
            }

            return new Exception(sb.ToString());
        }

        /// <summary>
        /// Traces the full exception, then returns it for the caller to throw. A NoLicenseException
        /// becomes a plain Exception carrying its joined validation messages; any other exception
        /// is returned as it is.
        /// </summary>
        private static Exception RethrowWithReadableException(Exception ex)
        {
            PriradorTraceProvider.WriteTraceMessage(ex.ToString());

            var noLicException = ex as NoLicenseException;
            return noLicException != null ? GetValidationException(noLicException) : ex;
        }

        /// <summary>
        /// Checks the license status for a given activator type
        /// </summary>
        public static int GetLicenseStatus(Type activatorType, string serverID)
        {
            if (activatorType == null) { throw new ArgumentNullException(nameof(activatorType)); }
            if (string.IsNullOrEmpty(serverID)) { throw new ArgumentNullException(nameof(serverID)); }

            var memoryLicense = new LicenseRequest()
            {
                ఏ = true,
                గ = serverID,
            };

            SecureLicense license;

            // Any validation failure is traced and reported as status 0 rather than thrown. A
            // result that is not a SecureLicense also gives 0.
            try
            {
                license = LicenseValidator.Validate(null, activatorType, memoryLicense) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteTraceMessage(ex.Message);
                return 0;
            }

            if (license == null)
            {
                return 0;
            }

            var secureLicense = license as SecureLicense;

            // The checks run in a fixed order and the first match decides: still encrypted gives
            // 2, trial gives 1, not unlocked gives 2, not activated gives 3, otherwise 4. A trial
            // license that is also unlocked and activated still reports 1.
            if (secureLicense.IsStillEncrypted)
            {
                return 2;
            }

            if (secureLicense.IsTrial)
            {
                return 1;
            }

            if (!secureLicense.IsUnlocked)
            {
                return 2;
            }

            if (!secureLicense.IsActivated)
            {
                return 3;
            }

            return 4;
        }

        public static int GetLicenseTimeLimit(Type activatorType, string serverID)
        {
            if (activatorType == null) { throw new ArgumentNullException(nameof(activatorType)); }
            if (string.IsNullOrEmpty(serverID)) { throw new ArgumentNullException(nameof(serverID)); }

            // -1 is returned when validation fails, when it yields no SecureLicense, or when ధ()
            // returns null.
            var enterpriseTimeLimit = -1;

            var memoryLicense = new LicenseRequest()
            {
                ఏ = true,
                గ = serverID,
            };

            SecureLicense license = null;

            try
            {
                license = LicenseValidator.Validate(null, activatorType, memoryLicense) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteTraceMessage(ex.Message);
            }

            if (license != null)
            {
                var timeLimitMonitor = license.ధ();
                if (timeLimitMonitor != null)
                {
                    // Casting to int truncates toward zero, so 2.9 remaining days gives 2 and
                    // anything under one whole day gives 0.
                    enterpriseTimeLimit = (int)timeLimitMonitor.RemainingTime.TotalDays;
                }
            }

            return enterpriseTimeLimit;
        }

        public static void Deactivate(Type activatorType, string serverID)
        {
            if (activatorType == null) { throw new ArgumentNullException(nameof(activatorType)); }
            if (string.IsNullOrEmpty(serverID)) { throw new ArgumentNullException(nameof(serverID)); }

            SecureLicense license = null;
            // Errors while fetching the license, including a failed cast, are swallowed. That
            // leads to the fallback branch, which only deletes the stored license property.
            try
            {
                license = (SecureLicense)GetActivator(activatorType, serverID);
            }
            catch { }

            if (license != null)
            {
                try
                {
                    // A failure here is only traced; ఛ(false, true) on the license file still runs
                    // afterwards.
                    LicenseValidator.ఉ(license, null, activatorType, null);
                }
                catch(Exception ex)
                {
                    PriradorTraceProvider.WriteTraceMessage("VLM: Deactivate failed " + ex.ToString());
                }
                license.LicenseFile.ఛ(false, true);
            }
            else
            {
                // With no license object, the stored server property is removed directly; this
                // throws if the server ID matches no farm server.
                RemoveLicenseProperty(serverID, activatorType);
            }
        }

        public static bool Register(Type activatorType, Dictionary<string, string> inputInfo, string serverID)
        {
            if (activatorType == null) { throw new ArgumentNullException(nameof(activatorType)); }
            if (inputInfo == null) { throw new ArgumentNullException(nameof(inputInfo)); }
            if (string.IsNullOrEmpty(serverID)) { throw new ArgumentNullException(nameof(serverID)); }

            // ఖ is set only for registration. Every request in this class carries ఏ and the server
            // ID.
            var memoryLicense = new LicenseRequest()
            {
                ఏ = true,
                ఖ = true,
                గ = serverID,
            };

            // Only keys present in inputInfo are copied. The serial number arrives under "sn" but
            // is stored in the request under "serialNumber".
            if (inputInfo.ContainsKey(FieldName))
            {
                memoryLicense.ఊ[FieldName] = inputInfo[FieldName];
            }

            if (inputInfo.ContainsKey(FieldOrg))
            {
                memoryLicense.ఊ[FieldOrg] = inputInfo[FieldOrg];
            }

            if (inputInfo.ContainsKey(FieldSerialNumber))
            {
                memoryLicense.ఊ["serialNumber"] = inputInfo[FieldSerialNumber];
            }

            if (inputInfo.ContainsKey(FieldEmail))
            {
                memoryLicense.ఊ[FieldEmail] = inputInfo[FieldEmail];
            }

            try
            {
                // Success means only that a non-null license came back. Any exception, including a
                // NoLicenseException, is traced and rethrown in readable form.
                var license = LicenseValidator.Validate(null, activatorType, memoryLicense);
                return license != null;
            }
            catch (Exception ex)
            {
                throw RethrowWithReadableException(ex);
            }
        }

        public static bool ActivateByCode(Type activatorType, string activateCode, string serverID)
        {
            if (activatorType == null) { throw new ArgumentNullException(nameof(activatorType)); }
            if (string.IsNullOrEmpty(activateCode)) { throw new ArgumentNullException(nameof(activateCode)); }
            if (string.IsNullOrEmpty(serverID)) { throw new ArgumentNullException(nameof(serverID)); }

            // The activation code travels in ఔ; ActivateOnline sets క instead.
            var memoryLicense = new LicenseRequest()
            {
                ఏ = true,
                గ = serverID,
                ఔ = activateCode
            };

            try
            {
                var license = LicenseValidator.Validate(null, activatorType, memoryLicense);

                // A trial result counts as failure. The exception thrown here is caught just
                // below, traced and rethrown unchanged, since it is not a NoLicenseException.
                if (license == null || license.IsTrial)
                {
                    throw new Exception("Activation failed");
                }

                return true;
            }
            catch (Exception ex)
            {
                throw RethrowWithReadableException(ex);
            }
        }

        public static Dictionary<string, string> GetLicenceActivateInfo(string serverID, string typeName)
        {
            var result = new Dictionary<string, string>();

            // Throws when the server ID matches no farm server or when the server has no stored
            // license property.
            var targetServer = GetTargetServer(serverID);
            var targetLicense = GetLicense(targetServer);

            var licenseInfo = GetOriginalLocalLicenseActivateInfo(targetLicense, typeName);

            // Entries 0 to 4 map to name, organization, serial number, email and prefix, in the
            // order GetOriginalLocalLicenseActivateInfo builds them.
            result.Add(FieldName, licenseInfo[0]);
            result.Add(FieldOrg, licenseInfo[1]);
            result.Add(FieldSerialNumber, licenseInfo[2]);
            result.Add(FieldEmail, licenseInfo[3]);
            result.Add(FieldPrefix, licenseInfo[4]);
            // The "mc" entry is the same value GetMachineKey returns for this server.
            result.Add("mc", new ba(targetServer).bhk);

            return result;
        }

        public static string GetMachineKey(string serverID)
        {
            var targetServer = GetTargetServer(serverID);
            return new ba(targetServer).bhk;
        }

        public static bool ActivateOnline(Type activatorType, string serverID)
        {
            if (activatorType == null) { throw new ArgumentNullException(nameof(activatorType)); }
            if (string.IsNullOrEmpty(serverID)) { throw new ArgumentNullException(nameof(serverID)); }

            var memoryLicense = new LicenseRequest()
            {
                ఏ = true,
                గ = serverID,
                క = true,
            };

            try
            {
                var license = LicenseValidator.Validate(null, activatorType, memoryLicense);

                if (license == null || license.IsTrial)
                {
                    throw new Exception("Activation failed");
                }

                return true;
            }
            catch (Exception ex)
            {
                throw RethrowWithReadableException(ex);
            }
        }

        public static List<string> GetLicensePrefixes(string typeName)
        {
            // The context is built before the type check below. An unknown type name therefore
            // creates a context with a null type first, then ends in the NullReferenceException.
            var licenseCollection = GetLicenseCollectionInstance(typeName);

            var type = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == typeName);
            if (type == null)
            {
                throw new NullReferenceException("GetLicensePrefixes: type null");
            }

            var licenseFile = LicenseValidator.ఓ(type);

            var prefixes = new List<string>();

            foreach (SecureLicense license in licenseFile.Licenses)
            {
                DecryptLicense(license, licenseCollection);

                // Prefixes are collected in file order, only for licenses that can be unlocked by
                // serial; duplicates are kept.
                if (license.CanUnlockBySerial)
                {
                    prefixes.Add(license.SerialNumberInfo.Prefix);
                }
            }

            return prefixes;
        }

        public static string GetProductVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Returns the file version stamped on this assembly's file, which can differ from the
            // assembly version.
            var info = FileVersionInfo.GetVersionInfo(assembly.Location);
            return info.FileVersion;
        }

        public static bool IsSupportEnterprise()
        {
            return true;
        }

        public static bool IsEnterpriseLicense(Type activatorType, string serverID)
        {
            // Both arguments are ignored; the answer comes from df.asp() alone.
            return df.asp();
        }

        public static string GetActivatedOriginalLicenseName(Type activatorType, string serverID)
        {
            var activatedLicense = GetOriginalActivator(activatorType, serverID) as SecureLicense;
            if (activatedLicense == null)
            {
                return string.Empty;
            }

            // The license's Type is returned only when it is activated or unlocked. An empty
            // string is returned otherwise, and also when no SecureLicense comes back.
            var isValid = activatedLicense.IsActivated || activatedLicense.IsUnlocked;

            return isValid ? activatedLicense.Type : string.Empty;
        }

        public static void DeactivateOriginal(Type activatorType, string serverID)
        {
            if (activatorType == null) { throw new ArgumentNullException(nameof(activatorType)); }
            if (string.IsNullOrEmpty(serverID)) { throw new ArgumentNullException(nameof(serverID)); }

            // Unlike Deactivate, errors while fetching the license are not caught here and reach
            // the caller. A non-null result that is not a SecureLicense makes this cast throw.
            var license = (SecureLicense)GetOriginalActivator(activatorType, serverID);
            if (license != null)
            {
                try
                {
                    // As in Deactivate, a failed call is only traced, and ఛ(false, true) still
                    // runs on the license file.
                    LicenseValidator.ఉ(license, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteTraceMessage("VLM: DeactivateOriginal failed " + ex.ToString());
                }
                license.LicenseFile.ఛ(false, true);
            }
            else
            {
                RemoveLicenseProperty(serverID, activatorType);
            }
        }
    }
}
