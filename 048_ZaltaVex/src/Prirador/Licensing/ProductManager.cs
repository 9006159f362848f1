/*
 * Wraps the licensing library's SecureLicenseProvider for servers in a SharePoint farm, keyed by a
 * server ID string. The activation, status and deactivation methods build a canonical-form
 * LicenseRequest whose MachineKey is that ID and validate it against an activator type. They turn
 * the result into a status code, a day count, a boolean or an exception. Failures are logged
 * through PriradorTraceProvider, and a NoLicenseException is flattened into a plain Exception
 * built from its messages. Read-only queries find an SPServer in the local farm, read the license
 * XML stored in a server property, and decrypt each license with a context from JustContext before
 * reading owner details.
 */
using Prirador.Licensing.Helpers;
using Prirador.Licensing.Registration;
using Microsoft.SharePoint.Administration;
using ZaltaVex.Licensing.v3;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace Prirador.Licensing
{
    public static class ProductManager
    {
        #region Private

        /// <summary>
        /// Keys shared by the inputInfo dictionary of Register and the dictionary returned by
        /// GetLicenceActivateInfo; NAME, ORGANIZATION and EMAIL also index the license user
        /// properties directly.
        /// </summary>
        const string SERIALNUMBER = "sn";
        const string MACHINEKEY = "mc";
        const string NAME = "name";
        const string ORGANIZATION = "organization";
        const string EMAIL = "email";
        const string PREFIX = "prefix";

        /// <summary>
        /// Parses licenseString as a license file and returns owner details from the first license
        /// whose serial number is non-empty after decryption. The list is always in the order name,
        /// organization, serial number, email, prefix, and GetLicenceActivateInfo reads it by these
        /// positions. Returns null when no license has a serial number, including when the file has
        /// no licenses.
        /// </summary>
        private static List<string> GetProductLicenseInfo(string licenseString, string typeName)
        {
            var context = JustContext(typeName);
            LicenseFile licenseFile = new LicenseFile();
            licenseFile.LoadXml(licenseString);
            foreach (SecureLicense secureLicense in licenseFile.Licenses)
            {
                // Decrypts in place before SerialNumber is read; any license whose serial number
                // is still empty is passed over.
                JustDecrypt(secureLicense, context);
                if (!string.IsNullOrEmpty(secureLicense.SerialNumber))
                {
                    return new List<string> { secureLicense.UserProperties[NAME], secureLicense.UserProperties[ORGANIZATION], secureLicense.SerialNumber, secureLicense.UserProperties[EMAIL], secureLicense.LicenseOwner.Prefix };
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the type in this assembly whose simple name equals activatorName and wraps it in a
        /// SecureLicenseContext with a fresh LicenseRequest. SingleOrDefault yields a null type
        /// when nothing matches and throws InvalidOperationException when two types share the name,
        /// for example in different namespaces.
        /// </summary>
        private static SecureLicenseContext JustContext(string activatorName)
        {
            var type = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == activatorName);
            // StackTrace(1, false) starts at the caller of JustContext and omits file and line
            // details.
            return new SecureLicenseContext(null, type, null, new LicenseRequest(), new StackTrace(1, false));
        }

        /// <summary>
        /// Decrypts a SecureLicense in place. It does nothing for any other object, when the
        /// context has no session key, when the caller check fails, or when the license is not
        /// encrypted.
        /// </summary>
        private static void JustDecrypt(object license, SecureLicenseContext context)
        {
            var secureLicense = license as SecureLicense;
            if (secureLicense!=null)
            {
                if (context.SessionKey == null) return;

                if (LicenseGuard.IsCallerFromCallingAssembly())
                {
                    if (secureLicense.IsEncrypted)
                    {
                        byte[] data = null;
                        try
                        {
                            using (RijndaelManaged aes = new RijndaelManaged())
                            {
                                aes.IV = new byte[16];

                                aes.Key = context.SessionKey;
                                // The session key decrypts the context's EncryptedSecret, and the
                                // resulting bytes are handed to DecryptData.
                                data = aes.CreateDecryptor().TransformFinalBlock(context.EncryptedSecret, 0, context.EncryptedSecret.Length);
                            }

                            secureLicense.DecryptData(data);
                        }
                        finally
                        {
                            // The finally block zeroes the decrypted secret even when DecryptData
                            // throws; data stays null if the decryptor itself throws, hence the
                            // check.
                            if (data != null)
                            {
                                Array.Clear(data, 0, data.Length);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Validates a canonical-form request bound to serverID and returns whatever the provider
        /// yields, possibly null; Deactivate casts the result to SecureLicense.
        /// </summary>
        private static object VirtualActivateLicense(Type activatorType, string serverID)
        {
            if (activatorType == null) throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID)) throw new ArgumentNullException("serverID");
            var options = new LicenseRequest() { CannonicalForm = true, MachineKey = serverID };
            
			return SecureLicenseProvider.Validate(null, activatorType, options);
        }

        /// <summary>
        /// Same as VirtualActivateLicense but also sets SetEvaluationDate on the request; used by
        /// the methods whose names end in Original.
        /// </summary>
        private static object VirtualActivateEValuation(Type activatorType, string serverID)
        {
            if (activatorType == null) throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID)) throw new ArgumentNullException("serverID");

            var options = new LicenseRequest() { SetEvaluationDate = true, CannonicalForm = true, MachineKey = serverID };

            return SecureLicenseProvider.Validate(null, activatorType, options);
        }

        /// <summary>
        /// Returns the stored license string of a server. The property name comes from
        /// ConfirmationService and is replaced by the enterprise property name when
        /// IsLicenseEncrypted is true; a missing property raises an Exception instead of returning
        /// null.
        /// </summary>
        private static string GetLicKey(SPServer targetServer)
        {
            string lkey = ConfirmationService.GetProductPropertyName();

            if (ConfirmationService.IsLicenseEncrypted()) lkey = "PriradorSoftwareEnterpriseLicense";

            if (PersistedStorage.IsPropertyExist(targetServer, lkey))
            {
                return targetServer.Properties[lkey].ToString();
            }

            throw new Exception("In target server license not exist");
        }

        /// <summary>
        /// Scans the local farm's servers and compares Guid.ToString(), which gives lowercase
        /// hyphenated digits, with serverID by exact string equality, so an uppercase or braced ID
        /// finds nothing and throws.
        /// </summary>
        private static SPServer GetServerByServerID(string serverID)
        {
            SPServer res = null;
            foreach (var spServer in SPFarm.Local.Servers)
            {
                var id = spServer.Id;
                if (id.ToString() == serverID)
                {
                    res = spServer;
                    break;
                }
            }

            if (res == null)
                throw new Exception("Target server not found");

            return res;
        }

        /// <summary>
        /// Picks the property to delete by the activator type's simple name: exactly "ELicense"
        /// (case-sensitive) selects the enterprise property and any other name the product
        /// property. GetServerByServerID throws if the server is unknown.
        /// </summary>
        private static  void RemoveProperty(string serverID, Type activatorType)
        {
            if (activatorType == null) throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID)) throw new ArgumentNullException("serverID");
            string prop;
            if (activatorType.Name.Equals("ELicense"))
            {
                prop = "PriradorSoftwareEnterpriseLicense";
            }
            else
            {
                prop = ConfirmationService.GetProductPropertyName();
            }

            PersistedStorage.RemoveProperty(GetServerByServerID(serverID), prop);
        }

        /// <summary>
        /// Concatenates validation messages and their inner-record messages without separators,
        /// skipping any message already contained in the text so far; for messages "A", "A" and "B"
        /// the result is "AB". The containment test also skips a message that is a substring of
        /// earlier text.
        /// </summary>
        private static Exception ProcessNoLicenseException(NoLicenseException ex)
        {

            StringBuilder sb = new StringBuilder();
            foreach (var validationRecord in ex.ValidationRecords)
            {
                if (!sb.ToString().Contains(validationRecord.Message))
                    sb.Append(validationRecord.Message);

                foreach (var validationRecord2 in validationRecord.InnerRecords)
                {
                    if (!sb.ToString().Contains(validationRecord2.Message))
                        sb.Append(validationRecord2.Message);
                }
            }
            return new Exception(sb.ToString());
        }


		/// <summary>
		/// Logs the full exception text, then returns a flattened Exception for NoLicenseException
		/// and the original exception otherwise, for the caller to throw.
		/// </summary>
		private static Exception ProcessException(Exception exception)
		{
			var msg = exception.ToString();
			PriradorTraceProvider.ExceptionLog(msg);
			
			
			if (exception is NoLicenseException)
			{
				return ProcessNoLicenseException(exception as NoLicenseException);
			}

			return exception;
		}

        #endregion

        /// <summary>
        /// Maps the validation outcome to an int: 0 when validation throws or returns null, 2 when
        /// the license is encrypted, 1 when deactivated, 4 for a valid evaluation, 3 for an invalid
        /// evaluation, and 2 for any other license. Encryption is tested before deactivation, so an
        /// encrypted deactivated license yields 2.
        /// </summary>
        public static int GetLicenseStatus(Type activatorType, string serverID)
        {
            if (activatorType == null) throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID)) throw new ArgumentNullException("serverID");

            var options = new LicenseRequest() { CannonicalForm = true, MachineKey = serverID };

			SecureLicense license;
			try
			{
				 // Only the exception message is logged here, unlike ProcessException. A result
				 // that is not a SecureLicense makes the cast throw inside the try and also yields
				 // 0.
				 license= (SecureLicense)SecureLicenseProvider.Validate(null, activatorType, options);
			}
			catch (Exception exception)
			{
				PriradorTraceProvider.ExceptionLog(exception.Message);
				return 0;
			}

            if (license == null) return 0;

            var validResult = license;
            if (validResult.IsEncrypted)
            {
                return 2;
            }
            if (!validResult.IsDeactivated)
            {
                if (validResult.IsEvaluation)
                {
                    if (validResult.IsValid)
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
        /// Returns whole days left on the license term, or -1 when validation throws, returns null,
        /// or the license has no term.
        /// </summary>
        public static int GetLicenseTimeLimit(Type activatorType, string serverID)
        {
            if (activatorType == null) throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID)) throw new ArgumentNullException("serverID");

            const int value = -1;

            var options = new LicenseRequest() { CannonicalForm = true, MachineKey = serverID };

            SecureLicense license=null;
            try
            {
                license = (SecureLicense)SecureLicenseProvider.Validate(null, activatorType, options);
            }
            catch (Exception exception)
            {
                PriradorTraceProvider.ExceptionLog(exception.Message);
            }

            if (license == null) return value;


            LicenseTerm licenseTerm = license.GetLicenseTerm();
            if (licenseTerm == null)
                return value;


            var timeSpan = licenseTerm.TimeLeft;

            // The cast truncates toward zero: 2.9 days left gives 2, -0.5 gives 0, and -1.5 gives
            // -1, the same value as the early exits.
            return (int)timeSpan.TotalDays;
        }

        /// <summary>
        /// Any failure of VirtualActivateLicense is swallowed and treated as no license. With a
        /// license, it is validated once more with errors only logged, and its persisted copy is
        /// then cleared regardless. Without one, the server property chosen by RemoveProperty is
        /// deleted.
        /// </summary>
        public static void Deactivate(Type activatorType, string serverID)
        {
            if (activatorType == null) throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID)) throw new ArgumentNullException("serverID");

            SecureLicense license = null;
            try
            {
                license = (SecureLicense)VirtualActivateLicense(activatorType, serverID);
            }
            catch
            {
            }
            if (license != null)
            {
                try
                {
                    SecureLicenseProvider.ValidateLicense(license, null, activatorType, null);

                }
                catch (Exception exception)
                {
                    PriradorTraceProvider.ExceptionLog("VLM: Deactivate failed " + exception.ToString());
                }

                license.LicenseFile.ClearPersistedLicense(false, true);
            }
            else
            {
                RemoveProperty(serverID, activatorType);
            }
        }

        /// <summary>
        /// Builds a registration request from whichever known keys inputInfo contains and ignores
        /// any other keys; the SERIALNUMBER entry is stored under the user property "serialNumber".
        /// Returns whether validation produced a license, and rethrows failures after
        /// ProcessException logs them.
        /// </summary>
        public static bool Register(Type activatorType, Dictionary<string, string> inputInfo, string serverID)
        {
            if (activatorType == null) throw new ArgumentNullException("activatorType");
            if (inputInfo == null) throw new ArgumentNullException("inputInfo");
            if (string.IsNullOrEmpty(serverID)) throw new ArgumentNullException("serverID");


            var options = new LicenseRequest() {MachineKey = serverID, Register = true, CannonicalForm = true};


            if (inputInfo.ContainsKey(NAME))
                options.UserProperties[NAME] = inputInfo[NAME];


            if (inputInfo.ContainsKey(ORGANIZATION))
                options.UserProperties[ORGANIZATION] = inputInfo[ORGANIZATION];

            if (inputInfo.ContainsKey(SERIALNUMBER))
                options.UserProperties["serialNumber"] = inputInfo[SERIALNUMBER];

            if (inputInfo.ContainsKey(EMAIL))
                options.UserProperties[EMAIL] = inputInfo[EMAIL];


            try
            {
                return SecureLicenseProvider.Validate(null, activatorType, options) != null;
            }
            catch (Exception exception)
            {
                throw ProcessException(exception);
            }
        }

        /// <summary>
        /// Activates with activateCode as the serial number. The "Activation failed" exception
        /// thrown for a null or deactivated license is itself caught below, so it is logged and
        /// rethrown like provider errors.
        /// </summary>
        public static bool ActivateByCode(Type activatorType, string activateCode, string serverID)
        {
            if (activatorType == null) throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(activateCode)) throw new ArgumentNullException("activateCode");
            if (string.IsNullOrEmpty(serverID)) throw new ArgumentNullException("serverID");

            var options = new LicenseRequest() { MachineKey = serverID, SerialNumber = activateCode, CannonicalForm = true };
            try
            {
                var license = (SecureLicense) SecureLicenseProvider.Validate(null, activatorType, options);
                if (license == null || license.IsDeactivated) throw new Exception("Activation failed");

                return true;
            }
            catch (Exception exception)
            {
                throw ProcessException(exception);
            }
        }

        /// <summary>
        /// Reads owner details from the license stored on the server, decrypted through the type
        /// named typeName, and adds the server's machine key display value. An unknown server or a
        /// missing property throws.
        /// </summary>
        public static Dictionary<string, string> GetLicenceActivateInfo(string serverID, string typeName)
        {
            var dict = new Dictionary<string, string>();

            var server = GetServerByServerID(serverID);

            // result is indexed by position, matching the order in which GetProductLicenseInfo
            // builds its list.
            var result = GetProductLicenseInfo(GetLicKey(server), typeName);

            dict.Add(NAME, result[0]);
            dict.Add(ORGANIZATION, result[1]);
            dict.Add(SERIALNUMBER, result[2]);
            dict.Add(EMAIL, result[3]);
            dict.Add(PREFIX, result[4]);
            dict.Add(MACHINEKEY, new MachineIdentity(server).DisplayValue);

            return dict;
        }

        public static string GetMachineKey(string serverID)
        {
            SPServer server = GetServerByServerID(serverID);
            return new MachineIdentity(server).DisplayValue;

        }

        /// <summary>
        /// Follows the same flow as ActivateByCode, but sets ConnectToActivate instead of supplying
        /// a serial number.
        /// </summary>
        public static bool ActivateOnline(Type activatorType, string serverID)
        {
            if (activatorType == null) throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID)) throw new ArgumentNullException("serverID");

            var options = new LicenseRequest() { MachineKey = serverID, ConnectToActivate = true, CannonicalForm = true };

            try
            {
                var validResult = (SecureLicense) SecureLicenseProvider.Validate(null, activatorType, options);
                if (validResult == null || validResult.IsDeactivated) throw new Exception("Activation failed");

                return true;
            }
            catch (Exception exception)
            {
                throw ProcessException(exception);
            }
        }

        /// <summary>
        /// Collects the owner prefix of each license in the file loaded for the type named
        /// typeName, keeping only licenses that decrypt. JustContext runs first, so a name shared
        /// by two types throws before the null check.
        /// </summary>
        public static List<string> GetLicensePrefixes(string typeName)
        {
            var context = JustContext(typeName);
            var type = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == typeName);
            if (type == null)
                throw new NullReferenceException("GetLicensePrefixes: type null");

            var licenseFile = SecureLicenseProvider.LoadLicenseFile(type);
			var results = new List<string>();
            foreach (SecureLicense secureLicense in licenseFile.Licenses)
            {
                JustDecrypt(secureLicense, context);
                if (!secureLicense.IsDecrypted) continue;
               
                results.Add(secureLicense.LicenseOwner.Prefix);
            }


            return results;
        }

        /// <summary>
        /// Reads the file version resource of the executing assembly's file on disk; FileVersion
        /// can be null when that resource is absent.
        /// </summary>
        public static string GetProductVersion()
        {
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            return fvi.FileVersion;
        }

        public static bool IsSupportEnterprise()
        {
            return true;
        }

        /// <summary>
        /// The result comes from ConfirmationService.IsLicenseEncrypted, the same flag that selects
        /// the enterprise property in GetLicKey.
        /// </summary>
        public static bool IsEnterpriseLicense(Type activatorType, string serverID)
        {
            return ConfirmationService.IsLicenseEncrypted();
        }

        /// <summary>
        /// Validates with the evaluation request and returns the license name when it is valid or
        /// an evaluation, otherwise an empty string. Exceptions from validation propagate to the
        /// caller.
        /// </summary>
        public static string GetActivatedOriginalLicenseName(Type activatorType, string serverID)
        {
            var license = VirtualActivateEValuation(activatorType, serverID) as SecureLicense;

            if (license == null) return string.Empty;

            if (license.IsValid) 
                return license.Name;

            if (license.IsEvaluation)
                return license.Name;

            return string.Empty;
        }

        /// <summary>
        /// Mirrors Deactivate but uses the evaluation request, and exceptions from the first
        /// validation are not caught and reach the caller.
        /// </summary>
        public static void DeactivateOriginal(Type activatorType, string serverID)
        {
            if (activatorType == null) throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID)) throw new ArgumentNullException("serverID");

            var license = (SecureLicense)VirtualActivateEValuation(activatorType, serverID);

            if (license != null)
            {
                try
                {
                    SecureLicenseProvider.ValidateLicense(license, null, activatorType, null);

                }
                catch (Exception exception)
                {
                    PriradorTraceProvider.ExceptionLog("VLM: DeactivateOriginal failed " + exception.ToString());
                }

                license.LicenseFile.ClearPersistedLicense(false, true);
            }
            else
            {
                RemoveProperty(serverID, activatorType);
            }
        }

        /// <summary>
        /// Case-insensitive prefix check, so "sent-1234" returns true; a null key throws
        /// NullReferenceException.
        /// </summary>
        private static bool IsNewFormatCode(string key)
        {
            return key.StartsWith("SENT-", StringComparison.InvariantCultureIgnoreCase) || key.StartsWith("DENT-", StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
