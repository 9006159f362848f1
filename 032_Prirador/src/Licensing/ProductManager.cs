/*
 * Wraps the licensing library's LicenseValidator for SharePoint farm servers. Each public entry
 * point builds ActivationSettings with the server ID as EntityName and TryOriginal_ set, then
 * validates, activates, registers or deactivates the license for the given activator type.
 * Activation failures go through processException, which writes them to trace and flattens a
 * NoLicenseException's validation records into one message. To read a license's customer data,
 * GetServer finds the farm server and GetTargetServerLicense gets the file path stored in its
 * properties. GetActivator and processLicense then load any delayed-encrypted fields before the
 * values are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Diagnostics;
using System.Reflection;
using System.ComponentModel;
using System.Security.Cryptography;

using ZaltaVex.Licensing.v3;
using Prirador.Licensing.Quota;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;
using Microsoft.SharePoint;

namespace Prirador.Licensing
{
    public static class ProductManager
    {
        /// <summary>
        /// Keys of the dictionaries taken by Register and returned by GetLicenceActivateInfo.
        /// Register maps them onto the library's own customer-info names; for example, sn becomes
        /// serialNumber.
        /// </summary>
        private const string snKey = "sn";
        private const string mcKey = "mc";
        private const string nameKey = "name";
        private const string organizationKey = "organization";
        private const string emailKey = "email";
        private const string prefixKey = "prefix";

        /// <summary>
        /// Loads the license file at the given path and returns a five-item list for the first
        /// license whose Key is non-empty after processLicense. The order is fixed: name,
        /// organization, key, email, start IDs, and GetLicenceActivateInfo reads the list by index.
        /// Returns null when no license in the file has a key.
        /// </summary>
        private static List<string> GetLicenseActivateInfoFromFile(string licenseFilePath, string typeName)
        {
            ActivatorBase activator = GetActivator(typeName);

            LicenseFile lf = new LicenseFile();
            lf.Load(licenseFilePath);

            foreach (SecureLicense lic in lf.License)
            {
                // processLicense runs first so that, for delayed-encrypted licenses, the encrypted
                // fields are loaded before Key and CustomerInfo are read.
                processLicense(lic, activator);
                if (!string.IsNullOrEmpty(lic.Key))
                {
                    return new List<string>(new string[] { lic.CustomerInfo[nameKey], lic.CustomerInfo[organizationKey], lic.Key, lic.CustomerInfo[emailKey], lic.LicenseSettings.StartIDs });
                }                
            }

            return null;
        }


        /// <summary>
        /// Finds the type in the executing assembly whose simple Name equals typeName and wraps it
        /// in an ActivatorBase with default ActivationSettings and a stack trace that skips this
        /// frame. SingleOrDefault throws if two types share that name, and passes null when none
        /// matches.
        /// </summary>
        private static ActivatorBase GetActivator(string typeName)
        {
            Type t = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(q => q.Name == typeName);

            return new ActivatorBase(null, t, null, new ActivationSettings(), new StackTrace(1));
        }

        #region Old Settings
        /// <summary>
        /// Acts only on a SecureLicense with delayed encryption, on runtimes where isAfterNetVer4
        /// is true. It decrypts the activator's Data_ with Rijndael using the activator's Key_ and
        /// hands the plain bytes to LoadEncryptedFields. Returns at once for a non-license sender
        /// or an activator without a key.
        /// </summary>
        static void processLicense(object sender, ActivatorBase activator)
        {
            SecureLicense sl = sender as SecureLicense;
            if (sl == null || activator.Key_ == null) // if failed, don't bother doing anything                
                return;


                if (ZaltaVex.Licensing.v3.Utilities.isAfterNetVer4() && sl.DelayedEncryption)
                {
                    byte[] plainBytes = null;

                    try
                    {
                        using (RijndaelManaged rmCrypto = new RijndaelManaged())
                        {
                            rmCrypto.IV = new byte[16];
                            rmCrypto.Key = activator.Key_;
                            plainBytes = rmCrypto.CreateDecryptor().TransformFinalBlock(activator.Data_, 0, activator.Data_.Length);
                        }

                        sl.LoadEncryptedFields(plainBytes);
                    }
                    finally
                    {
                        // The finally block wipes the decrypted bytes whether LoadEncryptedFields
                        // succeeds or throws. plainBytes stays null if decryption itself failed.
                        if (plainBytes != null)
                            Array.Clear(plainBytes, 0, plainBytes.Length);
                    }
                }
        }
        
        /// <summary>
        /// Validates with TryOriginal_ for the server and returns the library's raw result.
        /// Deactivate casts that result to SecureLicense.
        /// </summary>
        private static object Validate(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            var settings = new ActivationSettings()
            {
                TryOriginal_ = true,
                EntityName = serverID
            };

            return LicenseValidator.Validate(null, activatorType, settings);
        }

        /// <summary>
        /// Same as Validate but also sets IncludeIdle_, so idle licenses are returned too.
        /// GetActivatedOriginalLicenseName and DeactivateOriginal depend on this.
        /// </summary>
        private static object ValidateIncludeIdle(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            var settings = new ActivationSettings()
            {
                IncludeIdle_ = true,
                TryOriginal_ = true,
                EntityName = serverID
            };

            return LicenseValidator.Validate(null, activatorType, settings);
        }

        /// <summary>
        /// Returns the server property stored under the current object key, or under the enterprise
        /// key when LicenseKeyStorage reports an enterprise license. Throws when
        /// HasServerStoredLicenseKey finds nothing. GetLicenceActivateInfo uses the returned value
        /// as the license file path.
        /// </summary>
        private static string GetTargetServerLicense(SPServer server)
        {
            string objKeyIn = LicenseKeyStorage.GetCurrentObjKey();
            string enterpriseKeyIn = "PriradorSoftwareEnterpriseLicense";
            if (LicenseKeyStorage.IsEnterpriseLicense())
            {
                objKeyIn = enterpriseKeyIn;
            }
            bool result = Helpers.PersistedStorage.HasServerStoredLicenseKey(server, objKeyIn);
           
            if (result)
            {
                return server.Properties[objKeyIn].ToString();
            }

            throw new Exception("In target server license not exist");
        }

        /// <summary>
        /// Compares each local farm server's Id.ToString() with serverID, and the last match wins.
        /// Guid.ToString() gives the lowercase hyphenated form, so an uppercase or braced ID
        /// matches nothing and the method throws.
        /// </summary>
        private static SPServer GetServer(string serverID)
        {            
            SPServer targetServer = null;
            foreach (var item in SPFarm.Local.Servers)
            {
                if (item.Id.ToString() == serverID)
                {
                    targetServer = item;
                }
            }            
            if (targetServer == null)
            {
                throw new Exception("Target server not found");
            }
            return targetServer;
        }

        /// <summary>
        /// Used when validation returns no license. Removes the stored key property from the target
        /// server, using the enterprise key name when the activator type is named ELicense and the
        /// current object key otherwise. GetServer throws if the server is not in the farm.
        /// </summary>
        private static void DeactivateOriginalInTarget(string serverID, Type activatorType)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

                string objKey = string.Empty;
                if (activatorType.Name.Equals("ELicense"))
                {
                    objKey = "PriradorSoftwareEnterpriseLicense";
                }
                else
                {
                    objKey = LicenseKeyStorage.GetCurrentObjKey();
                }
                
                
                Helpers.PersistedStorage.DeletePropertyFromFarmObject(GetServer(serverID), objKey);

        }
        #endregion

        /// <summary>
        /// Appends the Message of each record and each of its direct children, skipping any message
        /// already contained in the text built so far, and wraps the result in a plain Exception.
        /// Messages are joined with no separator: 'A' then 'B' gives 'AB', and a message that is a
        /// substring of earlier text is dropped.
        /// </summary>
        private static Exception PrepareException(NoLicenseException ex)
        {
            var res = new StringBuilder();
            foreach (ValidationRecord vr in ex.Records)
            {
                if (!res.ToString().Contains(vr.Message))
                    res.Append(vr.Message);

                foreach (ValidationRecord inner in vr.ChildRecords)
                {
                    if (!res.ToString().Contains(inner.Message))
                        res.Append(inner.Message);
                }                
            }
            return new Exception(res.ToString());
        }

        /// <summary>
        /// Traces the full exception text, then returns the flattened form of a NoLicenseException
        /// or the original exception otherwise. Callers rethrow whatever comes back.
        /// </summary>
        private static Exception processException(Exception ex)
        {
            PriradorTraceProvider.WriteToTrace(ex.ToString());            
            NoLicenseException nle = ex as NoLicenseException;
            if (nle != null)
            {
                return ProductManager.PrepareException(nle);
            }
            return ex;
        }

        /// <returns>
        /// int status
        /// 0 – license for type not found
        /// 1 – test license
        /// 2 – license ok
        /// 3 – activate original required
        /// 4 – license for type not found in original only
        /// </returns>
        public static int GetLicenseStatus(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            // Any exception from validation is traced and reported as 0, the same status as "no
            // license found".
            int result = 0;           

            var settings = new ActivationSettings()
            {
                TryOriginal_ = true,
                EntityName = serverID
            };

            SecureLicense license;
            try
            {
                license = LicenseValidator.Validate(null, activatorType, settings) as SecureLicense;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteToTrace(ex.Message);
                return 0;
            }

            if(license == null)
            {
                return 0;
            }

            SecureLicense secureLicense = license;
            // Branches are checked in order. DelayedEncryption gives 2 before StartFailed is
            // looked at. StartFailed gives 1. StartSucceeded gives 4 if the original is already
            // activated, else 3. A license with none of these flags gives 2.
            if (secureLicense.DelayedEncryption)
            {
                result = 2;
            }
            else if (secureLicense.StartFailed)
            {
                result = 1;
            }
            else
            {
                if (secureLicense.StartSucceeded)
                {
                    if (secureLicense.IsOriginalActivated)
                    {
                        result = 4; // original not found for enterprise
                    }
                    else
                    {
                        result = 3; // boot original
                    }
                }
                else
                {
                    result = 2;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the license term's time limit in whole days, truncated by the int cast, so 29.9
        /// days gives 29. Returns -1 when validation throws, returns no SecureLicense, or the
        /// license has no term.
        /// </summary>
        public static int GetLicenseTimeLimit(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            int result = -1;

            var settings = new ActivationSettings()
            {
                TryOriginal_ = true,
                EntityName = serverID
            };

            SecureLicense secureLicense = null;
            try
            {
                secureLicense = LicenseValidator.Validate(null, activatorType, settings) as SecureLicense;                              
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteToTrace(ex.Message);
            }
            
            if (secureLicense != null)
            {
                LicenseTerm term = secureLicense.GetTerm();
                if (term != null)
                {
                    result = (int)term.TimeLimit.TotalDays;
                }
            }
            return result;
        }

        /// <summary>
        /// Validates, asks the library to deactivate the license, then commits its settings.
        /// Deactivation errors are only traced, so CommitSettings still runs. When no license comes
        /// back, the server's stored key property is removed instead. The direct cast throws if
        /// validation returns some other object type.
        /// </summary>
        public static void Deactivate(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            SecureLicense license = (SecureLicense)Validate(activatorType, serverID);
            if (license != null)
            {
                try
                {
                    LicenseValidator.Deactivate(license, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteToTrace("VLM: Deactivate failed " + ex.ToString());
                }                
                license.Settings.CommitSettings(false, true);                
            }
            else
            {
                DeactivateOriginalInTarget(serverID, activatorType);
            }

            
        }

        /// <summary>
        /// Validates with StoreInRegistry set, copying only the input keys that are present into
        /// BoundCustomerInfo; missing keys are left out. Returns whether validation produced a
        /// result. Any exception goes through processException and is rethrown.
        /// </summary>
        public static bool Register(Type activatorType, Dictionary<string, string> inputInfo, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (inputInfo == null)
                throw new ArgumentNullException("inputInfo");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");


            var settings = new ActivationSettings()
            {
                EntityName = serverID,
                StoreInRegistry = true,
                TryOriginal_ = true
            };

            if (inputInfo.ContainsKey(nameKey))
            {
                settings.BoundCustomerInfo["name"] = inputInfo[nameKey];
            }
            if (inputInfo.ContainsKey(organizationKey))
            {
                settings.BoundCustomerInfo["organization"] = inputInfo[organizationKey];
            }
            if (inputInfo.ContainsKey(snKey))
            {
                settings.BoundCustomerInfo["serialNumber"] = inputInfo[snKey];
            }
            if (inputInfo.ContainsKey(emailKey))
            {
                settings.BoundCustomerInfo["email"] = inputInfo[emailKey];
            }


            try
            {                
                var res = LicenseValidator.Validate(null, activatorType, settings);

                return res != null;                
            }
            catch (Exception ex)
            {
                Exception exception = processException(ex);

                throw exception;
            }
        }

        /// <summary>
        /// A null result or StartFailed raises "Activation failed" inside the try. That exception
        /// is caught by the same catch and passed through processException like library errors.
        /// </summary>
        public static bool ActivateByCode(Type activatorType, string activateCode, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(activateCode))
                throw new ArgumentNullException("activateCode");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");           

            var settings = new ActivationSettings()
            {
                EntityName = serverID,
                ActivationCode_ = activateCode,
                TryOriginal_ = true
            };
            try
            {
                SecureLicense license = (SecureLicense)LicenseValidator.Validate(null, activatorType, settings);
                if (license == null || license.StartFailed)
                {
                    throw new Exception("Activation failed");
                }
                return true;
            }
            catch (Exception ex)
            {
                Exception exception = processException(ex);

                throw exception;
            }
        }

        /// <summary>
        /// Resolves the server, reads the license file path from its properties and copies the five
        /// fields by position, plus the server's machine code. Start IDs are returned under the
        /// prefix key. If no license in the file has a key, res is null and the first index throws.
        /// </summary>
        public static Dictionary<string, string> GetLicenceActivateInfo(string serverID, string typeName)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            SPServer targetServer = ProductManager.GetServer(serverID);

            string filePath = GetTargetServerLicense(targetServer);
            List<string> res = GetLicenseActivateInfoFromFile(filePath, typeName);


            result.Add(nameKey, res[0]);
            result.Add(organizationKey, res[1]);
            result.Add(snKey, res[2]);
            result.Add(emailKey, res[3]);
            result.Add(prefixKey, res[4]);
            result.Add(mcKey, new NodelockWrapper(targetServer).MachineCode);
            
            return result;
        }

        /// <summary>
        /// Returns the machine code NodelockWrapper computes for the matching farm server. Throws
        /// if the server ID is not found.
        /// </summary>
        public static string GetMachineKey(string serverID)
        {
            SPServer targetServer = ProductManager.GetServer(serverID);
            return new NodelockWrapper(targetServer).MachineCode;
        }

        /// <summary>
        /// Same flow as ActivateByCode, except it requests an online lookup instead of passing an
        /// activation code.
        /// </summary>
        public static bool ActivateOnline(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            var settings = new ActivationSettings()
            {
                EntityName = serverID,
                DoOnlineLookup_ = true,
                TryOriginal_ = true
            };

            try
            {
                SecureLicense license = LicenseValidator.Validate(null, activatorType, settings) as SecureLicense;
                if (license == null || license.StartFailed)
                {
                    throw new Exception("Activation failed");
                }
                return true;
            }
            catch (Exception ex)
            {
                Exception exception = processException(ex);

                throw exception;
            }
        }

        /// <summary>
        /// Collects the start IDs of every evaluation license the library finds for the named type,
        /// running processLicense on each first. The type lookup is repeated here so that a missing
        /// type raises an exception carrying this method's name.
        /// </summary>
        public static List<string> GetLicensePrefixes(string typeName)
        {
            ActivatorBase activator = GetActivator(typeName);


            Type t = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(q => q.Name == typeName);
            if (t == null)
                throw new NullReferenceException("GetLicensePrefixes: type null");

            LicenseFile lf = LicenseValidator.GetLicenses(t);
            List<string> res = new List<string>();
            foreach (SecureLicense lic in lf.License)
            {
                processLicense(lic, activator);
                if (lic.Evaluation)
                {
                    res.Add(lic.LicenseSettings.StartIDs);                    
                }
            }
            return res;            
        }

        /// <summary>
        /// Reads the file-version resource of this assembly's file on disk, which can differ from
        /// the assembly version.
        /// </summary>
        public static string GetProductVersion()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(asm.Location);

            return fileInfo.FileVersion;
        }

        #region Switcher Manager

        public static bool IsSupportEnterprise()
        {            
            return true;
        }

        /// <summary>
        /// Ignores both arguments and answers from LicenseKeyStorage alone.
        /// </summary>
        public static bool IsEnterpriseLicense(Type activatorType, string serverID)
        {
            return LicenseKeyStorage.IsEnterpriseLicense();
        }

        /// <summary>
        /// Validates including idle licenses. Returns the license name when the original is
        /// activated or the start succeeded, and an empty string otherwise or when no license is
        /// found. Unlike GetLicenseStatus, validation exceptions are not caught here.
        /// </summary>
        public static string GetActivatedOriginalLicenseName(Type activatorType, string serverID)
        {
            SecureLicense license = ValidateIncludeIdle(activatorType, serverID) as SecureLicense;

            if (license == null)
            {
                return string.Empty;
            }

            if(license.IsOriginalActivated || license.StartSucceeded)
            {
                return license.LicenseName;
            }           

            return string.Empty;
        }

        /// <summary>
        /// Mirrors Deactivate but validates with IncludeIdle_, so an idle license is also found and
        /// deactivated.
        /// </summary>
        public static void DeactivateOriginal(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            SecureLicense license = (SecureLicense)ValidateIncludeIdle(activatorType, serverID);
            if (license != null)
            {
                try
                {
                    LicenseValidator.Deactivate(license, null, activatorType, null);
                }
                catch (Exception ex)
                {
                    PriradorTraceProvider.WriteToTrace("VLM: DeactivateOriginal failed " + ex.ToString());
                }                
                license.Settings.CommitSettings(false, true);
            }
            else
            {
                DeactivateOriginalInTarget(serverID, activatorType);
            }
        }
        #endregion
    }
}
