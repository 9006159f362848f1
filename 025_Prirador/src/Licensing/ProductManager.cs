/*
 * Static helpers over the licensing library for activation pages. Most public methods check their
 * arguments, build a LicenseRequest with the server ID and IgnoreValidationCountLimit set, and
 * call LicenseService.Validate or Deactivate. Status and time-limit queries turn the validated
 * license into an integer, and registration and activation pass failures through
 * FormatLicenseException. Stored license data is found by matching the server ID against the local
 * farm's servers and reading a named server property, whose name comes from LicenseSettings or the
 * enterprise property name.
 */
namespace Prirador.Licensing
{
    using ZaltaVex.Licensing.v3;
    using Microsoft.SharePoint.Administration;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using Prirador.Licensing.Helpers;
    using System.Security.Cryptography;

    public static class ProductManager
    {
        /// <summary>
        /// Returns the first license with non-empty PrivateData as five strings in a fixed order:
        /// name, organization, private data, email, prefix. GetLicenceActivateInfo reads them by
        /// index in that order. Returns null if no license qualifies.
        /// </summary>
        private static List<string> GetLicenseInfo(string sn, string typeName)
        {
            LicenseValidator lvo = GetLicenseValidationOptions(typeName);
            LicenseFile lf = new LicenseFile();
            lf.Load(sn);
            foreach (SecureLicense l in lf.Licenses)
            {
                AssignContextToLicense(l, lvo);
                if (!string.IsNullOrEmpty(l.PrivateData))
                {
                    return new List<string> { 
                        l.Values["name"], 
                        l.Values["organization"],
                        l.PrivateData, 
                        l.Values["email"],
                        l.SerialNumberInfo.Prefix
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the type by simple name in the executing assembly. SingleOrDefault throws if two
        /// types share the name and passes null on if none matches. StackTrace(1) skips this
        /// method's own frame.
        /// </summary>
        private static LicenseValidator GetLicenseValidationOptions(string typeName)
        {
            Type t = Assembly.GetExecutingAssembly()
                  .GetTypes()
                  .SingleOrDefault(x => x.Name == typeName);

            return new LicenseValidator(null, t, null, new LicenseRequest(), new System.Diagnostics.StackTrace(1));
        }

        /// <summary>
        /// Acts only when l is a SecureLicense, the validator has a decryption key, optimization is
        /// enabled and the license is encrypted. RijndaelManaged defaults to a 128-bit block, CBC
        /// mode and PKCS7 padding.
        /// </summary>
        private static void AssignContextToLicense(object l, LicenseValidator lvo)
        {
            SecureLicense sl = l as SecureLicense;
            if (sl != null)
            {
                if (lvo.DecryptionKey != null)
                {
                    if (PerformanceController.IsOptimizationEnabled() && sl.IsEncrypted)
                    {
                        byte[] plainData = null;
                        try
                        {
                            using (var rm = new RijndaelManaged())
                            {
                                rm.IV = new byte[16]; // we do not use iv
                                rm.Key = lvo.DecryptionKey;

                                plainData = rm.CreateDecryptor().TransformFinalBlock(lvo.SourceBytes, 0, lvo.SourceBytes.Length);
                            }
                            // If decryption throws, plainData is still null, so the finally block
                            // has nothing to clear and the exception propagates.
                            sl.AssignContextForDecryptedLicense(plainData);
                        }
                        finally
                        {
                            if (plainData != null)
                            {
                                // we want to remove decrypted data from memory 
                                Array.Clear(plainData, 0, plainData.Length);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Used by Deactivate. Exceptions from Validate are not caught here.
        /// </summary>
        private static object GetLicenseByID(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }

            LicenseRequest lvo = new LicenseRequest
            {
                IgnoreValidationCountLimit = true,
                ServerID = serverID
            };
            return LicenseService.Validate(null, activatorType, lvo);
        }

        /// <summary>
        /// Same as GetLicenseByID but with IsOriginal set. Used by the *Original methods.
        /// </summary>
        private static object GetLicenseOriginalByID(Type activatorType, string serverID)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }

            LicenseRequest lvo = new LicenseRequest
            {
                IsOriginal = true,
                IgnoreValidationCountLimit = true,
                ServerID = serverID
            };
            return LicenseService.Validate(null, activatorType, lvo);
        }

        /// <summary>
        /// Get Activated
        /// </summary>
        /// <param name="activatorType">Type</param>
        /// <returns>0 - Not valid, 1 - Demo, 2 - Standard, 3 - Time limited, 4 - Time limited trial</returns>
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
            
            LicenseRequest lvo = new LicenseRequest
            {
                IgnoreValidationCountLimit = true,
                ServerID = serverID
            };
            // Trace of the result: a validation exception is logged and gives 0, and a null
            // license gives 0. An encrypted license gives 2 before any other check, even if it is
            // a demo. A non-demo, time-limited trial gives 4.
            SecureLicense secureLicense;
            try
            {
                secureLicense = LicenseService.Validate(null, activatorType, lvo) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteToEventLog(ex.Message);
                return 0;
            }

            if (secureLicense == null)
            {
                return 0;
            }
            if (secureLicense.IsEncrypted)
            {
                return 2; // enterprise  lic
            }
            else
            {
                if (secureLicense.IsDemo)
                {
                    return 1;
                }
                else
                {
                    if (secureLicense.IsTimeLimited)
                    {
                        if (secureLicense.IsTimeTrial)
                        {
                            return 4; // timeLimited  trial lic
                        }
                        else
                        {
                            return 3; // timelimited  lic
                        }
                    }
                    else
                    {
                        return 2; // standard  lic
                    }
                }
            }
        }
 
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
            
            // Stays -1 when validation throws (the error is only logged), returns null, or the
            // license has no time limit.
            int timeLimit = -1;
            LicenseRequest lvo = new LicenseRequest
            {
                IgnoreValidationCountLimit = true,
                ServerID = serverID
            };
            SecureLicense secureLicense = null;
            try
            {
                secureLicense = LicenseService.Validate(null, activatorType, lvo) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteToEventLog(ex.Message);
            }

            if (secureLicense != null )
            {
                LicenseTimeLimit expDate = secureLicense.GetTimeLimit();
                if (expDate != null)
                {
                    // The int cast truncates toward zero, so 2.9 days gives 2 and -0.5 gives 0.
                    timeLimit = (int)(expDate.TimeRemaining.TotalDays);
                }
            }
            return timeLimit;
        }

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
            SecureLicense license = (SecureLicense)GetLicenseByID(activatorType, serverID);
            // Private storage is cleared even when LicenseService.Deactivate fails. Without a
            // license, only the server property is removed.
            if (license != null)
            {
                try
                {
                    LicenseService.Deactivate(license, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteToEventLog("VLM: " + "Deactivate failed " + ex.ToString());
                }
                license.InternalLicense.ClearPrivateStorageValue(false, true);
            }
            else 
            {
                DeletePropertyFromTargetServer(serverID, activatorType);
            }
        }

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

            LicenseRequest lvo = new LicenseRequest
            {
                ServerID = serverID,
                IsRegisterOnly = true,
                IgnoreValidationCountLimit = true
            };

            // Only these four keys are copied, and the "sn" input is stored under "serialNumber".
            // The method returns true exactly when Validate returns non-null.
            if (inputInfo.ContainsKey("name"))
            {
                lvo.RegistrationInfo["name"] = inputInfo["name"];
            }

            if(inputInfo.ContainsKey("organization"))
            {
                lvo.RegistrationInfo["organization"] = inputInfo["organization"];
            }

            if (inputInfo.ContainsKey("sn"))
            {
                lvo.RegistrationInfo["serialNumber"] = inputInfo["sn"];
            }

            if (inputInfo.ContainsKey("email"))
            {
                lvo.RegistrationInfo["email"] = inputInfo["email"];
            }
            try
            {
                return LicenseService.Validate(null, activatorType, lvo) == null ? false : true;
            }
            catch (Exception ex)
            {
                throw FormatLicenseException(ex);
            }
        }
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

            LicenseRequest lvo = new LicenseRequest
            {
                ServerID = serverID,
                ActivationCode = activateCode,
                IgnoreValidationCountLimit = true
            };
            try
            {
                SecureLicense license = LicenseService.Validate(null, activatorType, lvo) as SecureLicense;
                // This exception is caught just below. FormatLicenseException logs it and returns
                // it unchanged, so the caller sees "Activation failed".
                if (license == null || license.IsDemo)
                {
                    throw new Exception("Activation failed");
                }
                else
                {
                    return true;
                }
            }
            catch(Exception ex)
            {
                //VLM error 
                throw FormatLicenseException(ex);
            }            
        }
        public static Dictionary<string, string> GetLicenceActivateInfo(string serverID , string typeName)
        {
            Dictionary<string, string> licenseInfo = new Dictionary<string,string>();
            // Throws if the server ID matches no farm server or the server has no license
            // property. The "mc" entry is the server's machine code.
            SPServer server = GetTargetServer(serverID);
            string currentSN = GetPropertyFromTargetServer(server);
            List<string> li = GetLicenseInfo(currentSN,typeName);
            licenseInfo.Add("name", li[0]);
            licenseInfo.Add("organization", li[1]);
            licenseInfo.Add("sn", li[2]);
            licenseInfo.Add("email", li[3]);
            licenseInfo.Add("prefix", li[4]);

            MachineKeyProvider logged = new MachineKeyProvider(server);
            licenseInfo.Add("mc", logged.MachineCode);
            return licenseInfo;
        }
        public static string GetMachineKey(string serverID)
        {
            SPServer server = GetTargetServer(serverID);
            MachineKeyProvider logged = new MachineKeyProvider(server);
            return logged.MachineCode;
        }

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

            // Same flow as ActivateByCode, but the library is asked to activate online.
            LicenseRequest lvo = new LicenseRequest
            {
                ServerID = serverID,
                ShouldActivateOnline = true,
                IgnoreValidationCountLimit = true
            };
            try
            {
                SecureLicense license = LicenseService.Validate(null, activatorType, lvo) as SecureLicense;
                if (license == null || license.IsDemo)
                {
                    throw new Exception("Activation failed");
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                //VLM error 
                throw FormatLicenseException(ex);
            }
        }
        public static List<string> GetLicensePrefixes(string typeName)
        {
            // The validator is built before the null check on the type. Prefixes are collected
            // only from licenses that are valid after context assignment, and duplicates are kept.
            LicenseValidator lvo = GetLicenseValidationOptions(typeName);

            Type t = Assembly.GetExecutingAssembly()
               .GetTypes()
               .SingleOrDefault(x => x.Name == typeName);
            if(t == null)
            {
                throw new NullReferenceException("GetLicensePrefixes: type null");
            }
            LicenseFile lf = LicenseService.Find(t);
            List<string> prefixes = new List<string>();
            foreach (SecureLicense l in lf.Licenses)
            {
                AssignContextToLicense(l, lvo);
                if (l.IsValid)
                {
                    prefixes.Add(l.SerialNumberInfo.Prefix);
                }
            }
            return prefixes;
        }
        public static string GetProductVersion()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            System.Diagnostics.FileVersionInfo fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location);
            return fileVersionInfo.FileVersion;
        }
        public static bool IsSupportEnterprise()
        {
            return true;
        }
        public static bool IsEnterpriseLicense(Type activatorType, string serverID)
        {            
            // Both arguments are ignored; the answer comes only from LicenseSettings.
            return LicenseSettings.IsEnterpriseLicense();
        }

        /// <summary>
        /// If the license is not activated, return empty string.
        /// </summary>
        /// <param name="activatorType">Type</param>
        /// <param name="serverID">string</param>
        /// <returns>Activated license 's original name</returns>
        public static string GetActivatedOriginalLicenseName(Type activatorType, string serverID)
        {
            SecureLicense license = GetLicenseOriginalByID(activatorType, serverID) as SecureLicense;
            if (license == null)
            {
                return string.Empty;
            }
            else
            {
                // Returns TypeString only for counter or evaluation licenses. Any other license
                // found gives an empty string.
                return (license.IsCounter || license.IsEvaluation) ? license.TypeString : string.Empty;
            }
        }
        /// <summary>
        /// Deactivate original license
        /// </summary>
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
            SecureLicense license = (SecureLicense)GetLicenseOriginalByID(activatorType, serverID);
            if (license != null)
            {
                try
                {
                    LicenseService.Deactivate(license, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteToEventLog("VLM: " + "DeactivateOriginal failed " + ex.ToString());
                }
                license.InternalLicense.ClearPrivateStorageValue(false, true);
            }
            else
            {
                DeletePropertyFromTargetServer(serverID, activatorType);
            }
        }

        #region exception

        /// <summary>
        /// Logs the full exception. A NoLicenseException is replaced by a new exception with a
        /// combined message; any other exception is returned as is.
        /// </summary>
        private static Exception FormatLicenseException(Exception ex)
        {
            PriradorTraceProvider.WriteToEventLog(ex.ToString());
            NoLicenseException nle = ex as NoLicenseException;
            if (nle != null)
            {
                return FormatNoLicenseException(nle);
            }
            else
            {
                return ex;
            }
        }
        /// <summary>
        /// Joins error texts without separators and skips any text already contained in the result.
        /// Errors "A", "A", "B" give "AB". Only direct causes are read.
        /// </summary>
        private static Exception FormatNoLicenseException(NoLicenseException nle)
        {
            StringBuilder result = new StringBuilder();
            foreach (ValidationRecord vr in nle.Results)
            {
                if (!result.ToString().Contains(vr.Error))
                {
                    result.Append(vr.Error);
                }
                foreach (ValidationRecord vr2 in vr.Causes)
                {
                    if (!result.ToString().Contains(vr2.Error))
                    {
                        result.Append(vr2.Error);
                    }
                }
            }
            return new Exception(result.ToString());
        }
        #endregion

        #region helpers

        private static Microsoft.SharePoint.Administration.SPServer GetTargetServer(string serverID)
        {
            Microsoft.SharePoint.Administration.SPServer server = null;
            foreach (Microsoft.SharePoint.Administration.SPServer s in Microsoft.SharePoint.Administration.SPFarm.Local.Servers)
            {
                // Guid.ToString() uses the lowercase hyphenated form, so serverID must match that
                // form exactly.
                if (s.Id.ToString() == serverID)
                {
                    server = s;
                }
            }
            if (server == null)
            {
                throw new Exception("Target server not found");
            }
            return server;
        }
        private static string GetPropertyFromTargetServer(Microsoft.SharePoint.Administration.SPServer server)
        {
            string lsProductName = LicenseSettings.GetStorageString();

            // The enterprise property name replaces the LicenseSettings name when LicenseSettings
            // reports an enterprise license.
            if (LicenseSettings.IsEnterpriseLicense())
            {
                lsProductName = "PriradorSoftwareEnterpriseLicense";
            }

            if (PersistedStorage.IsPropertyExist(server, lsProductName))
            {
                return server.Properties[lsProductName].ToString();
            }
            else
            {
                throw new Exception("In target server license not exist");
            }
        }
        private static void DeletePropertyFromTargetServer(string serverID, Type activatorType)
        {
            if (activatorType == null)
            {
                throw new ArgumentNullException("activatorType");
            }

            if (string.IsNullOrEmpty(serverID))
            {
                throw new ArgumentNullException("serverID");
            }            
            
            string lsProductName = string.Empty;            
            // Here the property name is chosen by the activator type's name, whereas
            // GetPropertyFromTargetServer asks LicenseSettings instead.
            if (activatorType.Name.Equals("ELicense"))
            {
                lsProductName = "PriradorSoftwareEnterpriseLicense";
            }
            else
            {
                lsProductName = LicenseSettings.GetStorageString();
            }
            
            SPServer server = GetTargetServer(serverID);
            PersistedStorage.RemoveProperty(server, lsProductName);
        }
        #endregion
    }
}
