/*
 * Wraps a licensing library for licenses that are tied to individual SharePoint servers. Most
 * public methods take an activator type and a server ID. They build LicenseValidationOptions that
 * target that server's machine string and skip the stored license, then call
 * LicenseValidator.Validate to read status or days left, register, activate by code or online, or
 * deactivate. Helper methods resolve a server ID to an SPServer in the local farm and read its
 * license property, which GetLicenseInfo loads as a license file. Errors from registration and
 * activation go through ProcessExceptions, which traces them and merges NoLicenseException
 * messages into one exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Services;
using System.Xml.Serialization;
using Microsoft.SharePoint.Administration;
using ZaltaVex.Licensing.v3;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Diagnostics;
using System.Text;
using Microsoft.SharePoint;
using Prirador.Licensing.Helpers;
using System.Security.Cryptography;

namespace Prirador.Licensing
{
    public static class ProductManager
    {
        /// <summary>
        /// "sn" is the input key for the serial number: Register stores its value as "serialNumber"
        /// in the custom license info, while GetLicenceActivateInfo returns the used license key
        /// under this same key.
        /// </summary>
        private const String prefixName = "sn";
        private const String mcName = "mc";
        private const String customerName = "name";
        private const String customerOrganization = "organization";
        private const String customerEmail = "email";
        private const String customerPrefix = "prefix";

        /// <summary>
        /// Returns the first license in the loaded file that has a non-empty used key. The result
        /// holds five values in fixed order: name, organization, key, email, prefix. It returns
        /// null when no license qualifies. GetLicenceActivateInfo reads positions 0 to 4, so this
        /// order must not change.
        /// </summary>
        private static List<String> GetLicenseInfo(String newDriveString, String typeName)
        {
            LicenseActivationContext u3 = GetT(typeName);

            LicenseFile licFile2 = new LicenseFile();
            licFile2.Load(newDriveString);
            foreach (SecureLicense license in licFile2.Licenses)
            {
                // Each license is passed through UnprotectPrivateKey before its used-key data is
                // read; that method changes only trial licenses.
                UnprotectPrivateKey(license, u3);

                if (!String.IsNullOrEmpty(license.UsedLicenseKey))
                {
                    return new List<String> { license.UsedLicenseKeyInfo[customerName],
                                              license.UsedLicenseKeyInfo[customerOrganization],
                                              license.UsedLicenseKey,
                                              license.UsedLicenseKeyInfo[customerEmail],
                                              license.CustomInformation.Prefix };
                }
            }

            return null;
        }

        private static LicenseActivationContext GetT(String typeName)
        {
            // SingleOrDefault gives null when no type in the executing assembly has this name, and
            // throws InvalidOperationException when two types do.
            Type type1 = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(each => each.Name == typeName);

            // StackTrace(1, false) leaves this method's own frame out of the trace given to the
            // context.
            LicenseActivationContext u3 = new LicenseActivationContext(null, type1, null, new LicenseValidationOptions(), new StackTrace(1, false));

            return u3;
        }

        /// <summary>
        /// Acts only when all four conditions hold: the object is a SecureLicense, the context
        /// holds a key, the runtime allows unprotecting, and the license is a trial. It then
        /// decrypts the context's license bytes with Rijndael, using the context key and an
        /// all-zero 16-byte IV, and hands the result to SetPrivateKey.
        /// </summary>
        private static void UnprotectPrivateKey(object theObject, LicenseActivationContext targetActivator)
        {
            SecureLicense license = (theObject as SecureLicense);

            if ((license != null) && (targetActivator.TheKey != null))
            {
                if (LicenseRuntime.CanUnprotectKeys() && license.IsTrial)
                {
                    byte[] unprotectedPrivateKey = null;

                    try
                    {
                        using (RijndaelManaged managed1 = new RijndaelManaged())
                        {
                            managed1.IV = new byte[16];
                            managed1.Key = targetActivator.TheKey;
                            unprotectedPrivateKey = managed1.CreateDecryptor().TransformFinalBlock(targetActivator.theLicense, 0, targetActivator.theLicense.Length);
                        }

                        license.SetPrivateKey(unprotectedPrivateKey);
                    }
                    finally
                    {
                        // The decrypted buffer is zeroed in finally, so it is cleared whether
                        // SetPrivateKey succeeds or throws.
                        if (unprotectedPrivateKey != null)
                            Array.Clear(unprotectedPrivateKey, 0, unprotectedPrivateKey.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Returns whatever Validate yields for this server. Callers cast the result to
        /// SecureLicense.
        /// </summary>
        private static Object GetSecureLicenseByServerIDInternal(Type activatorType, String serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (String.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");


            LicenseValidationOptions validateOptions1;
            validateOptions1 = new LicenseValidationOptions { SkipStoredLicense = true, TargetMachineString = serverID };

            Object license = LicenseValidator.Validate(null, activatorType, validateOptions1);
            return license;
        }

        /// <summary>
        /// Differs from GetSecureLicenseByServerIDInternal only by AllowFutureLicense = true, which
        /// the "Original" methods rely on.
        /// </summary>
        private static Object GetSecureLicenseOriginalByServerIDInternal(Type activatorType, String serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (String.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            LicenseValidationOptions validateOptions1;
            validateOptions1 = new LicenseValidationOptions { SkipStoredLicense = true, AllowFutureLicense = true, TargetMachineString = serverID };

            Object license = LicenseValidator.Validate(null, activatorType, validateOptions1);
            return license;
        }

        /// <summary>
        /// The property name is fixed when the farm is enterprise and otherwise comes from
        /// EnterpriseLicensing. A missing property throws instead of returning null.
        /// </summary>
        private static String GetMachineKeyFromPropsByServerID(SPServer server)
        {
            string propName = EnterpriseLicensing.GetLicensePropertyName();
            if (EnterpriseLicensing.IsEnterprise())
            {
                propName = "PriradorSoftwareEnterpriseLicense";
            }

            if (PersistedStorage.IsPropertyExist(server, propName))
            {
                string serverKey = server.Properties[propName].ToString();
                return serverKey;
            }
            else
            {
                throw new Exception("In target server license not exist");
            }
        }

        /// <summary>
        /// Matches by comparing the Guid's string form, which is ordinal and case-sensitive; an ID
        /// given in upper case never matches the lower-case form Guid.ToString produces. The loop
        /// keeps the last match, and it throws when there is none.
        /// </summary>
        private static SPServer GetSPServerByID(String serverID)
        {
            SPServer server = null;
            foreach (SPServer spServer in SPFarm.Local.Servers)
            {
                if (spServer.Id.ToString() == serverID)
                    server = spServer;
            }
            if (server == null)
                throw new Exception("Target server not found");

            return server;
        }

        private static void RemoveLicenseByServerIDFromStorage(String serverID, Type activatorType)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (String.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            string propName = string.Empty;
            // Here the property name depends on the activator type's name being "ELicense", not on
            // EnterpriseLicensing.IsEnterprise as in GetMachineKeyFromPropsByServerID.
            if (activatorType.Name.Equals("ELicense"))
            {
                propName = "PriradorSoftwareEnterpriseLicense";
            }
            else
            {
                propName = EnterpriseLicensing.GetLicensePropertyName();
            }

            PersistedStorage.RemoveProperty(GetSPServerByID(serverID), propName);
        }

        /// <summary>
        /// Joins the messages of each failed type validation and its child errors with no
        /// separator. A message is skipped when the text built so far already contains it; for
        /// example, after "No license found" a child message "license" is dropped.
        /// </summary>
        private static Exception GetTrialExceptionInfo(NoLicenseException exc)
        {
            var msg = new StringBuilder();
            foreach (ValidationRecord notRegisteredType in exc.FailedTypeValidations)
            {
                if (!msg.ToString().Contains(notRegisteredType.Message))
                {
                    msg.Append(notRegisteredType.Message);
                }
                foreach (ValidationRecord dependency in notRegisteredType.ChildErrors)
                {
                    if (!msg.ToString().Contains(dependency.Message))
                    {
                        msg.Append(dependency.Message);
                    }
                }
            }
            return new Exception(msg.ToString());
        }

        /// <summary>
        /// Traces the full exception text first. It returns the same exception unless it is a
        /// NoLicenseException, which is replaced by a plain Exception carrying the merged messages.
        /// </summary>
        private static Exception ProcessExceptions(Exception e)
        {
            PriradorTraceProvider.TraceData(e.ToString());

            if (e is NoLicenseException)
            {
                return GetTrialExceptionInfo((NoLicenseException)e);
            }
            return e;
        }
        /// <summary>
        /// Status codes: 0 means no license or a validation that threw, 1 an expired non-trial
        /// license, 2 a trial or a non-activated license, 3 activated, and 4 activated with an
        /// expiration date-time. For example, a non-trial, unexpired, activated license with an
        /// expiration date returns 4.
        /// </summary>
        public static Int32 GetLicenseStatus(Type activatorType, String serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (String.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            LicenseValidationOptions validateOptions1 = new LicenseValidationOptions { SkipStoredLicense = true, TargetMachineString = serverID };

            SecureLicense license;

            try
            {
                license = LicenseValidator.Validate(null, activatorType, validateOptions1);
            }
            catch (Exception e)
            {
                // Only the message is traced; any validation failure is reported as "no license"
                // rather than thrown.
                PriradorTraceProvider.TraceData(e.Message);
                return 0;//nolic
            }

            if (license == null)
            {
                return 0;//nolic
            }
            else
            {
                SecureLicense secureLicense = license;

                // The trial check comes first, so a trial returns 2 even when it has expired.
                if (secureLicense.IsTrial)
                {
                    return 2;
                }
                else
                {
                    if (!secureLicense.IsExpired)
                    {
                        if (secureLicense.IsActivated)
                        {
                            if (secureLicense.IsExpirationDateTime)
                            {
                                return 4;
                            }
                            return 3;
                        }
                        return 2;
                    }
                    else
                    {
                        return 1;
                    }
                }
            }
        }

        /// <summary>
        /// Returns -1 when validation throws, returns null, or the license has no date limit.
        /// Otherwise it returns whole remaining days, cut toward zero: 2.9 days gives 2 and -0.5
        /// days gives 0.
        /// </summary>
        public static Int32 GetLicenseTimeLimit(Type activatorType, String serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (String.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            var licExpDaysRemaining = -1;


            LicenseValidationOptions validateOptions1 = new LicenseValidationOptions { SkipStoredLicense = true, TargetMachineString = serverID };

            SecureLicense license = null;
            try
            {
                license = LicenseValidator.Validate(null, activatorType, validateOptions1);
            }
            catch (Exception e)
            {
                PriradorTraceProvider.TraceData(e.Message);
            }

            if (license != null)
            {
                SecureLicense secureLicense = license;
                var licDateLimit = secureLicense.GetDateLimit();
                if (licDateLimit != null)
                {
                    var days = licDateLimit.RemainingTime;
                    licExpDaysRemaining = (int)days.TotalDays;
                }
            }

            return licExpDaysRemaining; //-1 means nothing to do
        }

        public static void Deactivate(Type activatorType, String serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (String.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            // Lookup failures are swallowed on purpose, so a missing or invalid license falls
            // through to removing the stored property.
            SecureLicense sLic = null;
            try
            {
                sLic = (SecureLicense)GetSecureLicenseByServerIDInternal(activatorType, serverID);
            }
            catch { }

            if (sLic != null)
            {
                try
                {
                    // A failed deactivation is only traced; the license file is refreshed from the
                    // store either way.
                    LicenseValidator.DeactivateLicenses(sLic, null, activatorType, null);
                }
                catch (Exception ee)
                {
                    PriradorTraceProvider.TraceData("VLM: Deactivate failed " + ee.ToString());
                }
                sLic.LicenseFile.RefreshFromStore(false, true);
            }
            else
            {
                RemoveLicenseByServerIDFromStorage(serverID, activatorType);
            }
        }

        /// <summary>
        /// Copies only four known keys from inputInfo into the custom license info, and other keys
        /// are ignored. ValidateTypeKey is set only here. It returns true for any non-null license,
        /// and every exception is rethrown after ProcessExceptions.
        /// </summary>
        public static Boolean Register(Type activatorType, Dictionary<String, String> inputInfo, String serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (inputInfo == null)
                throw new ArgumentNullException("inputInfo");

            if (String.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            LicenseValidationOptions validateOptions1 = new LicenseValidationOptions
            {
                TargetMachineString = serverID,
                ValidateTypeKey = true,
                SkipStoredLicense = true
            };

            if (inputInfo.ContainsKey(customerName))
                validateOptions1.CustomLicenseInfo[customerName] = inputInfo[customerName];
            if (inputInfo.ContainsKey(customerOrganization))
                validateOptions1.CustomLicenseInfo[customerOrganization] = inputInfo[customerOrganization];
            if (inputInfo.ContainsKey(prefixName))
                validateOptions1.CustomLicenseInfo["serialNumber"] = inputInfo[prefixName];
            if (inputInfo.ContainsKey(customerEmail))
                validateOptions1.CustomLicenseInfo[customerEmail] = inputInfo[customerEmail];

            try
            {
                SecureLicense license;
                license = LicenseValidator.Validate(null, activatorType, validateOptions1);
                return license != null;
            }
            catch (Exception e)
            {
                throw ProcessExceptions(e);
            }
        }

        public static Boolean ActivateByCode(Type activatorType, String activateCode, String serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(activateCode))
                throw new ArgumentNullException("activateCode");

            if (String.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            // The activation code is passed as the license file contents, so Validate reads the
            // license from the code rather than from storage.
            LicenseValidationOptions validateOptions1 = new LicenseValidationOptions
            {
                TargetMachineString = serverID,
                LicenseFileContentsString = activateCode,
                SkipStoredLicense = true
            };

            SecureLicense license;
            try
            {
                license = LicenseValidator.Validate(null, activatorType, validateOptions1);
                // An expired license counts as failure. The exception thrown here is caught below,
                // traced by ProcessExceptions and rethrown unchanged.
                if ((license == null) || license.IsExpired)
                {
                    throw new Exception("Activation failed");
                }
                return true;
            }
            catch (Exception e)
            {
                throw ProcessExceptions(e);
            }
        }

        /// <summary>
        /// Throws when the server is unknown or has no license property. If GetLicenseInfo returns
        /// null, indexing it throws NullReferenceException. Values come from license info and may
        /// be null. The "mc" entry holds the server's machine key info.
        /// </summary>
        public static Dictionary<String, String> GetLicenceActivateInfo(String serverID, String typeName)
        {
            var resDict = new Dictionary<string, string> { };

            var server = GetSPServerByID(serverID);
            String serverKey = GetMachineKeyFromPropsByServerID(server);

            List<String> licenseInfo = GetLicenseInfo(serverKey, typeName);

            resDict.Add(customerName, licenseInfo[0]);
            resDict.Add(customerOrganization, licenseInfo[1]);
            resDict.Add(prefixName, licenseInfo[2]);
            resDict.Add(customerEmail, licenseInfo[3]);
            resDict.Add(customerPrefix, licenseInfo[4]);
            // A new Licenser is built for the server just to read its machine key info.
            resDict.Add(mcName, new Licenser(server).MachineKeyInfo);

            return resDict;
        }

        public static String GetMachineKey(String serverID)
        {
            var server = GetSPServerByID(serverID);

            return new Licenser(server).MachineKeyInfo;
        }

        public static Boolean ActivateOnline(Type activatorType, String serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (String.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            LicenseValidationOptions validateOptions1;
            validateOptions1 = new LicenseValidationOptions
            {
                TargetMachineString = serverID,
                AllowOptlDeactivationOverride = true,
                SkipStoredLicense = true
            };

            SecureLicense license;
            try
            {
                license = LicenseValidator.Validate(null, activatorType, validateOptions1);
                if ((license == null) || license.IsExpired)
                {
                    throw new Exception("Activation failed");
                }
                return true;
            }
            catch (Exception e)
            {
                throw ProcessExceptions(e);
            }
        }

        public static List<String> GetLicensePrefixes(String typeName)
        {
            // GetT runs before the null check, so an unknown name still builds a context, and the
            // type is looked up twice.
            var activationContext = GetT(typeName);
            var type = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(each => each.Name == typeName);
            if (type == null)
                throw new NullReferenceException("GetLicensePrefixes: type null");
            // Reads the library's store for the type and collects the prefix of each free license
            // after unprotecting it.
            LicenseFile licFile2 = LicenseValidator.GetStore(type);
            var res = new List<String> { };
            foreach (SecureLicense license in licFile2.Licenses)
            {
                UnprotectPrivateKey(license, activationContext);
                if (license.IsFree)
                {
                    res.Add(license.CustomInformation.Prefix);
                }
            }

            return res;
        }

        public static String GetProductVersion()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // Reads the file version resource of the assembly file on disk, not the assembly
            // version.
            FileVersionInfo fi = FileVersionInfo.GetVersionInfo(asm.Location);
            return fi.FileVersion; //full prod version
        }

        public static Boolean IsSupportEnterprise()
        {
            return true;
        }

        public static Boolean IsEnterpriseLicense(Type activatorType, String serverID)
        {
            // Both arguments are ignored; the answer is a farm-wide enterprise check.
            return EnterpriseLicensing.IsEnterprise();
        }

        public static String GetActivatedOriginalLicenseName(Type activatorType, String serverID)
        {
            // Uses the AllowFutureLicense lookup, so a license not yet in effect can still report
            // its name.
            var secureLicense = GetSecureLicenseOriginalByServerIDInternal(activatorType, serverID) as SecureLicense;
            if (secureLicense == null)
            {
                return String.Empty;
            }
            // A name is returned only for a license that has an expiration date-time or is
            // activated; otherwise the result is an empty string.
            if (secureLicense.IsExpirationDateTime || secureLicense.IsActivated)
            {
                return secureLicense.LicenseName;
            }
            return String.Empty;
        }

        public static void DeactivateOriginal(Type activatorType, String serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (String.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            // Unlike Deactivate, lookup errors here are not swallowed, so a validation exception
            // reaches the caller before any property is removed.
            SecureLicense sLic = (SecureLicense)GetSecureLicenseOriginalByServerIDInternal(activatorType, serverID);
            if (sLic != null)
            {
                try
                {
                    LicenseValidator.DeactivateLicenses(sLic, null, activatorType, null);
                }
                catch (Exception ee)
                {
                    PriradorTraceProvider.TraceData("VLM: DeactivateOriginal failed " + ee.ToString());
                }
                sLic.LicenseFile.RefreshFromStore(false, true);
            }
            else
            {
                RemoveLicenseByServerIDFromStorage(serverID, activatorType);
            }
        }

        private static Boolean IsEnterpriseKey(String licenseModel)
        {
            // The prefix check ignores case, so "sent-" also matches; a null model throws.
            return licenseModel.StartsWith("SENT-", StringComparison.InvariantCultureIgnoreCase) ||
                   licenseModel.StartsWith("DENT-", StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
