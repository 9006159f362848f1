/*
 * Static facade over the licensing library for a SharePoint farm. Each public operation builds a
 * ValidationRequestInfo bound to a server id through LocalMCID, with flags that select a status
 * check, demo registration, activation by code or online, or original-licence handling, and then
 * calls SecureLicenseManager.Validate. Licence text is kept in SPServer property bags under a key
 * chosen through LicenseType. The private helpers locate the server, read or remove that text,
 * decrypt embedded data and merge validation failures into one message. Status queries trace
 * errors and return default values, while registration and activation rethrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZaltaVex.Licensing.v3;
using System.Reflection;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Prirador.Licensing
{
    /// <summary>
    /// Interacts with all Prirador Licensing methods
    /// </summary>
    public static class ProductManager
    {
        #region Constants

        /// <summary>
        /// Keys of the user-info dictionaries passed in and returned. NameKey, OrganizationKey and
        /// EmailKey also index licence Properties.
        /// </summary>
        private const string SNKey = "sn";
        private const string MCKey = "mc";
        private const string NameKey = "name";
        private const string OrganizationKey = "organization";
        private const string EmailKey = "email";
        private const string PrefixKey = "prefix";

        #endregion

        #region Private Methods

        /// <summary>
        /// Loads the stored text into a LicenseFile, decrypts each licence with the context built
        /// for the type, and returns the first licence that has a serial number. The list order is
        /// name, organization, serial, email, product code, and GetLicenceActivateInfo reads it by
        /// position. Returns null when no licence has a serial number.
        /// </summary>
        private static List<string> getLicenceInfoFromString(string licenseData, string type)
        {
            //Read license
            SecureLicenseContext manager = getLicenseManager(type);
            LicenseFile file = new LicenseFile();
            file.Write(licenseData);
            foreach (SecureLicense license in file.Licenses)
            {
                decryptWith(license, manager);
                if (!string.IsNullOrEmpty(license.SerialNumber))
                {
                    return new List<string>() { license.Properties[NameKey],
                        license.Properties[OrganizationKey], license.SerialNumber,
                        license.Properties[EmailKey], license.Descriptor.ProductCode } ;
                }
            }

            return null;
        }


        private static SecureLicenseContext getLicenseManager(string typeName)
        {
            // Matches on the simple type name in this assembly. SingleOrDefault gives null when no
            // type has the name and throws when two do.
            Type licenseType = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == typeName);
            // StackTrace(1, false) skips this helper's own frame when the context records its
            // caller.
            return new SecureLicenseContext(null, licenseType, null, new ValidationRequestInfo(), new StackTrace(1,false)); 
        }

        /// <summary>
        /// Acts only on a SecureLicense, and only when the context has a crypto key, encryption is
        /// enabled and the licence holds encrypted data. The context's Data is decrypted and loaded
        /// into the licence. The plaintext buffer is cleared in finally, even if FillFromEncrypted
        /// throws.
        /// </summary>
        private static void decryptWith(Object resource, SecureLicenseContext manager)
        {
            if (resource is ZaltaVex.Licensing.v3.SecureLicense)
            {
                ZaltaVex.Licensing.v3.SecureLicense license = ((ZaltaVex.Licensing.v3.SecureLicense)resource);
                if (manager.CryptoKey != null)
                {
                    if (LicenseEncryption.IsEnabled() && license.ContainsEncryptedData)
                    {
                        byte[] privdata = null;
                        try
                        {
                            using (RijndaelManaged rjndl = new RijndaelManaged())
                            {
                                rjndl.IV = new byte[16];
                                rjndl.Key = manager.CryptoKey;
                                ICryptoTransform decryptor = rjndl.CreateDecryptor();
                                privdata = decryptor.TransformFinalBlock(manager.Data, 0, manager.Data.Length);
                            }
                            license.FillFromEncrypted(privdata);
                        }
                        finally
                        {
                            if (privdata != null)
                                Array.Clear(privdata, 0, privdata.Length);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same request as activate with AllowUnactivatedOriginal added. Returns whatever Validate
        /// returns, possibly null.
        /// </summary>
        private static object activateOriginalOrGetFromStore(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (String.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            ValidationRequestInfo istate = new ValidationRequestInfo()
            {
                AllowUnactivatedOriginal = true,
                LocalActivation = true,
                LocalMCID = serverID
            };

            return ZaltaVex.Licensing.v3.SecureLicenseManager.Validate(null, activatorType, istate);
        }
        /// <summary>
        /// Validates with local activation against the given server id and returns the raw result,
        /// which may be null or a non-licence object.
        /// </summary>
        private static object activate(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (String.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            ValidationRequestInfo istate = new ValidationRequestInfo()
            {
                LocalActivation = true,
                LocalMCID = serverID
            };

            return ZaltaVex.Licensing.v3.SecureLicenseManager.Validate(null, activatorType, istate);
        }

        /// <summary>
        /// Enterprise licences use a fixed key in place of LicenseType's storage key. A missing
        /// entry throws instead of returning null.
        /// </summary>
        private static string findLicenseOnServer(SPServer spServer)
        {
            string key = LicenseType.GetStorageKey();
            
            if (LicenseType.IsEnterprise())
                key = "TorbeRelEnterpriseLicense";

            if (PersistedStorage.HasData(spServer, key))
            {
                return spServer.Properties[key].ToString();
            }
            else
            {
                throw new Exception("In target server license not exist");
            }

        }

        /// <summary>
        /// Compares each farm server's Id, formatted with Guid.ToString(), against serverID. The
        /// match is exact, so an upper-case or brace-wrapped id finds nothing and throws.
        /// </summary>
        private static SPServer getTargetServer(string serverID)
        {
            SPServer targetServer = null;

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
        /// The key is chosen from the activator type's name, not from LicenseType.IsEnterprise as
        /// in findLicenseOnServer.
        /// </summary>
        private static void removeLicenseFromStore(string serverID, Type activatorType)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (String.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            string k = string.Empty;

            if (activatorType.Name.Equals("ELicense"))
                k = "TorbeRelEnterpriseLicense";
            else
                k = LicenseType.GetStorageKey();

            PersistedStorage.RemoveDataByKey(getTargetServer(serverID), k);
        }

        /// <summary>
        /// Joins the messages of the top-level records and their direct children into one text with
        /// no separator. A message is skipped when the text so far already contains it, including
        /// as a substring of an earlier message.
        /// </summary>
        private static Exception getLicenseException(NoLicenseException nle)
        {

            StringBuilder msg = new StringBuilder();

            foreach (ValidationRecord vr in nle.Results)
            {
                if (!msg.ToString().Contains(vr.Message))
                {
                    msg.Append(vr.Message);
                }

                foreach (ValidationRecord vr2 in vr.Children)
                {
                    if (!msg.ToString().Contains(vr2.Message))
                    {
                        msg.Append(vr2.Message);
                    }
                }
            }
            return new Exception(msg.ToString());
        }

        /// <summary>
        /// Every exception is traced in full first. Only NoLicenseException is replaced, by the
        /// merged-message exception; any other exception is returned unchanged for the caller to
        /// rethrow.
        /// </summary>
        private static Exception getExceptionByType(Exception e)
        {
            PriradorTraceProvider.TraceToDeveloper(e.ToString());
            if (e is NoLicenseException)
            {
                return getLicenseException(e as NoLicenseException);
            }
            else
            {
                return e;
            }
        }
        #endregion

        #region Public Static Methods

        /// <summary>
        /// Gets current license status for product
        /// </summary>
        /// <param name="activatorType">Licensed product type</param>
        /// <param name="serverID">The SPServer id where the controypt resides</param>
        /// <returns>Status for current product license</returns>
        public static int GetLicenseStatus(Type activatorType,string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");
            //init
            ValidationRequestInfo state = new ValidationRequestInfo()
            {
                LocalActivation = true,
                LocalMCID = serverID
            };

            // Result codes: 0 means no licence or validation threw; 1 means activated; 2 means
            // encrypted data, or unactivated and not original; 3 means an unactivated original; 4
            // means an unactivated original activation.
            SecureLicense license = null;
            try
            {
                license = ZaltaVex.Licensing.v3.SecureLicenseManager.Validate(null, activatorType, state) as SecureLicense;
            }
            catch (Exception e)
            {
                PriradorTraceProvider.TraceToDeveloper(e.Message);
                return 0;
            }
            if (license == null) return 0;

            // This check runs first, so even an activated licence that still holds encrypted data
            // reports 2.
            if (license.ContainsEncryptedData)
                return 2;

            if (!license.IsActivated)
            {
                if (license.IsOriginal)
                {
                    if (license.IsOriginalActivation)
                        return 4;
                    return 3;
                }
                return 2;
            }


            return 1;
        }

        /// <summary>
        /// Gets current license time limit for product
        /// </summary>
        /// <param name="activatorType">Licensed product type</param>
        /// <param name="serverID">The SPServer id where the controypt resides</param>
        /// <returns>Number of days until license expires</returns>
        public static int GetLicenseTimeLimit(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");
            if (string.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            // -1 stays when there is no licence, validation threw, or there is no time limit. The
            // cast truncates toward zero, so 2.9 days remaining gives 2 and anything under a day
            // gives 0.
            int days = -1;

            ValidationRequestInfo state = new ValidationRequestInfo()
            {
                LocalActivation = true,
                LocalMCID = serverID
            };

            SecureLicense license = null;
            try
            {
                license = ZaltaVex.Licensing.v3.SecureLicenseManager.Validate(null, activatorType, state) as SecureLicense;
            }
            catch (Exception e)
            {
                PriradorTraceProvider.TraceToDeveloper(e.Message);

            }
            if (license != null)
            {
                TimeLimit t = license.GetTimeLimit();
                if (t != null)
                {
                    days = (int)t.TimeRemaining.TotalDays;
                }
            }
            return days;
        }
        
        /// <summary>
        /// Deactivates instance whith SPServerID
        /// </summary>
        /// <param name="activatorType">Licensed product type</param>
        /// <param name="serverID">The SPServer id where the controypt resides</param>
        public static void Deactivate(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (String.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            // The direct cast throws if Validate returns an object that is not a SecureLicense.
            SecureLicense license = (SecureLicense)activate(activatorType, serverID);

            // With a licence, the library invalidation is attempted (a failure is only traced) and
            // the licence is then marked revoked. The stored text is removed only when validation
            // returned null.
            if (license != null)
            {
                try
                {
                    ZaltaVex.Licensing.v3.SecureLicenseManager.InvalidateLicense(license, null, activatorType, null);
                }
                catch (Exception e)
                {
                    PriradorTraceProvider.TraceToDeveloper("VLM: Deactivate failed "+ e.ToString());
                }
                license.Resource.SetRevoked(false, true);
                return;
            }

            removeLicenseFromStore(serverID, activatorType);
        }

        /// <summary>
        /// Registers for Test Mode :)
        /// </summary>
        /// <param name="activatorType">Licensed product type</param>
        /// <param name="inputInfo">User info</param>
        /// <param name="serverID">The SPServer id where the controypt resides</param>
        /// <returns>True if all ok</returns>
        public static bool Register(Type activatorType, Dictionary<String, String> inputInfo, String serverID)
        {

            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (inputInfo == null)
                throw new ArgumentNullException("inputInfo");

            if (String.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            // ReactiveDemo requests a demo registration. Only the name, organization, serial
            // number and email entries are copied into Identity; other keys in inputInfo are
            // ignored.
            ValidationRequestInfo state = new ValidationRequestInfo()
            {
                LocalMCID = serverID,
                ReactiveDemo = true,
                LocalActivation = true
            };


            if (inputInfo.ContainsKey(NameKey))
                state.Identity["name"] = inputInfo[NameKey];

            if (inputInfo.ContainsKey(OrganizationKey))
                state.Identity["organization"] = inputInfo[OrganizationKey];

            if (inputInfo.ContainsKey(SNKey))
                state.Identity["serialNumber"] = inputInfo[SNKey];

            if (inputInfo.ContainsKey(EmailKey))
                state.Identity["email"] = inputInfo[EmailKey];
          
            try
            {
                // Any non-null validation result counts as success. Exceptions leave through
                // getExceptionByType, so licence failures surface as one merged message.
                return (ZaltaVex.Licensing.v3.SecureLicenseManager.Validate(null, activatorType, state) == null) ? false : true;
            }
            catch (Exception ex)
            {
                throw getExceptionByType(ex);
            }

        }

        /// <summary>
        /// Activates the instance the activateCode
        /// </summary>
        /// <param name="activatorType">Licensed product type</param>
        /// <param name="activateCode">activate code</param>
        /// <param name="serverID">The SPServer id where the controypt resides</param>
        public static bool ActivateByCode(Type activatorType, string activateCode, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (String.IsNullOrEmpty(activateCode))
                throw new ArgumentNullException("activateCode");

            if (String.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            ValidationRequestInfo state = new ValidationRequestInfo()
            {
                LocalMCID = serverID,
                ActivationCode = activateCode,
                LocalActivation = true
            };

            try
            {
                SecureLicense license = ZaltaVex.Licensing.v3.SecureLicenseManager.Validate(null, activatorType, state) as SecureLicense;

                // Returns true only for a non-null licence whose IsActivated is false. Any other
                // outcome throws "Activation failed", which the catch passes through
                // getExceptionByType.
                if (license == null || license.IsActivated)
                    throw new Exception("Activation failed");

                return true;
            }
            catch (Exception e)
            {
                throw getExceptionByType(e);
            }
        }

        /// <summary>
        /// Gets licence info (for register form completion)
        /// </summary>
        /// <param name="serverID">The SPServer id where the controypt resides</param>
        /// <returns>License info</returns>
        public static Dictionary<String, String> GetLicenceActivateInfo(string serverID, string typeName)
        {
            Dictionary<String, String> userInfo = new Dictionary<string, string>();
            // Throws when the server id matches no farm server or the server has no stored licence
            // text.
            SPServer targetServer = getTargetServer(serverID);

            string licenceData = findLicenseOnServer(targetServer);

            List<string> authenticationinfo = getLicenceInfoFromString(licenceData, typeName);

            // These positional reads follow getLicenceInfoFromString's order; the prefix entry
            // receives the product code.
            userInfo.Add(NameKey, authenticationinfo[0]);
            userInfo.Add(OrganizationKey, authenticationinfo[1]);
            userInfo.Add(SNKey, authenticationinfo[2]);
            userInfo.Add(EmailKey, authenticationinfo[3]);
            userInfo.Add(PrefixKey, authenticationinfo[4]);
            // The mc entry is the target server's hardware id, the same value GetMachineKey
            // returns.
            userInfo.Add(MCKey, new MachineID(targetServer).Hardware);

            return userInfo;
        }

        /// <summary>
        /// Gets current machine key (now only hardwin present)
        /// </summary>
        /// <returns>Manchine key</returns>
        public static string GetMachineKey(string serverID)
        {
            SPServer targetServer = getTargetServer(serverID);


            MachineID machine = new MachineID(targetServer);

            return machine.Hardware;
        }


        /// <summary>
        /// Activates the instance online
        /// </summary>
        /// <param name="activatorType">Licensed product type</param>
        /// <param name="serverID">The SPServer id where the controypt resides</param>
        public static bool ActivateOnline(Type activatorType, string serverID)
        {

            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (String.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            ValidationRequestInfo state = new ValidationRequestInfo()
            {
                LocalMCID = serverID,
                OnlineActivation = true,
                LocalActivation  = true
            };

            try
            {
                SecureLicense license = ZaltaVex.Licensing.v3.SecureLicenseManager.Validate(null, activatorType, state) as SecureLicense;

                // Same outcome rule as ActivateByCode: only a non-null licence that reports
                // IsActivated false returns true.
                if(license == null || license.IsActivated)
                    throw new Exception("Activation failed");

                return true;
            }
            catch (Exception e)
            {
                throw getExceptionByType(e);
            }
        }

        

        /// <summary>
        /// Gets assembly prefixes
        /// </summary>
        /// <param name="typeName">License type name</param>
        /// <returns>Assembly Prefixes</returns>
        public static List<string> GetLicensePrefixes(string typeName)
        {
            // The context is built before the null check below, and the type is resolved a second
            // time by the same name lookup.
            SecureLicenseContext manager = getLicenseManager(typeName);
            Type licenseType = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == typeName);
            if (licenseType == null) throw new NullReferenceException("GetLicensePrefixes: type null");
            LicenseFile file = ZaltaVex.Licensing.v3.SecureLicenseManager.GetLicenseFile(licenseType);
            List<string> output = new List<string>();
            foreach (SecureLicense license in file.Licenses)
            {
                decryptWith(license, manager);
                // Only licences that report IsValid after decryption contribute their product
                // code.
                if (license.IsValid)
                    output.Add(license.Descriptor.ProductCode);
            }

            return output;
        }

        public static string GetProductVersion()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // Reads the file version of the assembly file on disk, which can differ from the
            // assembly's own version attribute.
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(asm.Location);
            return info.FileVersion;
        }

        public static bool IsSupportEnterprise()
        {    
            return true;
        }

        public static bool IsEnterpriseLicense(Type activatorType, string serverID)
        {     
            // Both parameters are unused; the answer depends only on LicenseType.
            return LicenseType.IsEnterprise();
        }

        public static string GetActivatedOriginalLicenseName(Type activatorType, string serverID)
        {
            var license = activateOriginalOrGetFromStore(activatorType, serverID) as SecureLicense;

            if (license == null) return string.Empty;
            // Empty when Validate returns nothing or the licence is neither an original nor an
            // original activation.
            var s = license.IsOriginalActivation || license.IsOriginal;
            return s ? license.OriginalLicenseSerialNumber : String.Empty;
        }

        public static void DeactivateOriginal(Type activatorType, string serverID)
        {
            if (activatorType == null)
                throw new ArgumentNullException("activatorType");

            if (String.IsNullOrEmpty(serverID))
                throw new ArgumentNullException("serverID");

            // Same flow as Deactivate, except that the lookup also accepts an unactivated original
            // licence.
            SecureLicense license = (SecureLicense)activateOriginalOrGetFromStore(activatorType, serverID);

            if (license != null)
            {
                try
                {
                    ZaltaVex.Licensing.v3.SecureLicenseManager.InvalidateLicense(license, null, activatorType, null);
                }
                catch (Exception e)
                {
                    PriradorTraceProvider.TraceToDeveloper("VLM: DeactivateOriginal failed "+ e.ToString());
                }
                license.Resource.SetRevoked(false, true);
                return;
            }

            removeLicenseFromStore(serverID, activatorType);
        }
        #endregion


    }
}
