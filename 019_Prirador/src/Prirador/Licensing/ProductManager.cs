using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ZaltaVex.Licensing.v3;
using Prirador.Licensing.Helpers;
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing
{
	/// <summary>
	/// Wrapper class for workin with secure license
	/// </summary>
	public static class ProductManager
	{
		private const string SerialNumberKey = "sn";
		private const string MachineKey = "mc";
		private const string NameKey = "name";
		private const string OrganizationKey = "organization";
		private const string EmailKey = "email";
		private const string PrefixKey = "prefix";

		/// <summary>
		/// Get required licence information from specified xml string
		/// </summary>
		/// <param name="xml">String with licence information</param>
		/// <param name="typeName">Name of licence type</param>
		/// <returns>Required information</returns>
		private static List<string> GetInformationAboutLicense(string xml, string typeName)
		{
			// The context must be created from the named type, or DecryptLicense cannot unlock the
			// licences in the file.
			SecureLicenseContext context = GetCurrentContext(typeName);
			LicenseFile file = new LicenseFile();
			file.FromXmlString(xml);
			// Only the first licence that has a serial number after decryption is used. If none
			// has one, the method returns null.
			foreach (SecureLicense license in file.Licenses)
			{
				DecryptLicense(license, context);
				if (!string.IsNullOrEmpty(license.SerialNumber))
				{
                    // The order is fixed as name, organisation, serial, email, prefix, and
                    // GetLicenceActivateInfo reads it by index 0..4.
                    List<string> lst = new List<string>
					                                          	{
					                                          		license.RegistrationInfo[NameKey],
					                                          		license.RegistrationInfo[OrganizationKey],
					                                          		license.SerialNumber,
					                                          		license.RegistrationInfo[EmailKey],
					                                          		license.SerialNumberInfo.Prefix
					                                          	};
				    return lst;
				}
			}
			// Callers index into the result, so returning null here leads to a
			// NullReferenceException in GetLicenceActivateInfo.
			return null;
		}

		/// <summary>
		/// Get special context with specified type name
		/// </summary>
		/// <param name="typeName">Type name</param>
		/// <returns>Context for target type</returns>
		private static SecureLicenseContext GetCurrentContext(string typeName)
		{
			//context with the specified type is required to get the desired license
			Type type =
				Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == typeName);
			SecureLicenseContext context = new SecureLicenseContext(null, type, null, new LicenseValidationRequestInfo(),
			                                                        new StackTrace(1, false));
			return context;
		}

		/// <summary>
		/// Decrypt License
		/// </summary>
		/// <param name="lic">Target license</param>
		/// <param name="context">Target Context</param>
		private static void DecryptLicense(object lic, SecureLicenseContext context)
		{
			var license = lic as SecureLicense;
			if (license == null) return;
			if (context._sessionKey == null) return;
			if (Check.CheckCalledByThisAssembly() && license.IsStillEncrypted)
			{
				byte[] licensedata = null;
				try
				{
					using (var aes = new RijndaelManaged())
					{
						// A zero IV of 16 bytes is used, so the result depends only on the session
						// key and the data.
						aes.IV = new byte[0x10];
						aes.Key = context._sessionKey;
						licensedata =
							aes.CreateDecryptor().TransformFinalBlock(context._license, 0, context._license.Length);
					}
					license.ReloadWithKey(licensedata);
				}
				finally
				{
					// The decrypted bytes are wiped even when ReloadWithKey throws, so the
					// plaintext does not linger in memory.
					if (licensedata != null)
						Array.Clear(licensedata, 0, licensedata.Length);
				}
			}
		}

		/// <summary>
		/// Retrieving the license by target product type name and current machine key
		/// </summary>
		/// <param name="activatorType">Target product type name</param>
		/// <param name="serverID">Identifier of current Server</param>
		/// <returns>Retrieved target product license</returns>
		private static object GetLicense(Type activatorType, string serverID)
		{
			if (activatorType == null)
				throw new ArgumentNullException("activatorType");
			if (String.IsNullOrEmpty(serverID))
				throw new ArgumentNullException("serverID");
			var requestInfo = new LicenseValidationRequestInfo()
			                  	{
			                  		DisableCache = true,
			                  		ServerId = serverID
			                  	};
			var license = SecureLicenseManager.Validate(null, activatorType, requestInfo);
			return license;
		}

		/// <summary>
		/// Retrieving the license by target product type name and current machine key
		/// </summary>
		/// <param name="activatorType">Target product type name</param>
		/// <param name="serverID">Identifier of current Server</param>
		/// <returns>Retrieved target product license</returns>
		private static object GetOriginalLicense(Type activatorType, string serverID)
		{
			if (activatorType == null)
				throw new ArgumentNullException("activatorType");
			if (String.IsNullOrEmpty(serverID))
				throw new ArgumentNullException("serverID");
			var requestInfo = new LicenseValidationRequestInfo()
			                  	{
			                  		OnlyOriginal = true,
			                  		DisableCache = true,
			                  		ServerId = serverID
			                  	};
			var license = SecureLicenseManager.Validate(null, activatorType, requestInfo);
			return license;
		}

		/// <summary>
		/// Get Server property of target server with SPServerKey
		/// </summary>
		/// <param name="server">Target SharePoint Server</param>
		/// <returns>Value of SPServerKey property</returns>
		private static string GetServerProperty(SPServer server)
		{
			// The enterprise key replaces the per-server key, so with enterprise one property name
			// is used.
			string key = LicenseHelper.GenerateSPServerKey();
			if (LicenseHelper.IsEnterprise())
			{
				key = "TorbeRelEnterpriseLicense";
			}
			if (Helpers.PersistedStorage.IsPropertyExist(server, key))
			{
				return server.Properties[key].ToString();
			}
			// Throws when the property is missing. GetLicenceActivateInfo does not catch this.
			throw new Exception("In target server license not exist");
		}

		/// <summary>
		/// Get Target server with speciefied id
		/// </summary>
		/// <param name="serverID">Identifier of target server</param>
		/// <returns>Target server</returns>
		private static SPServer GetServer(string serverID)
		{
			SPServer slave = null;
			// Server IDs are compared as Guid strings. If several match, the last one wins.
			foreach (SPServer serv in SPFarm.Local.Servers)
			{
				if (serv.Id.ToString() == serverID)
				{
					slave = serv;
				}
			}
			if (slave == null)
			{
				throw new Exception("Target server not found");
			}
			return slave;
		}

		/// <summary>
		/// Deleting LicenceFile property from SharePoint without deactivation online
		/// </summary>
		/// <param name="serverID">The current ServerId on SharePoint farm</param>
		/// <param name="activatorType">Target product type name</param>
		private static void RemoveLicenseFile(string serverID, Type activatorType)
		{
			if (activatorType == null)
				throw new ArgumentNullException("activatorType");
			if (String.IsNullOrEmpty(serverID))
				throw new ArgumentNullException("serverID");
			// The key is chosen by the type name "ELicense" here, not by
			// LicenseHelper.IsEnterprise as in GetServerProperty.
			string key = string.Empty;

			if (activatorType.Name.Equals("ELicense"))
			{
				key = "TorbeRelEnterpriseLicense";
			}
			else
			{
				key = LicenseHelper.GenerateSPServerKey();
			}
			Helpers.PersistedStorage.RemoveProperty(GetServer(serverID), key);
		}

		/// <summary>
		/// Merges the validation messages and their sub-records into one message, skipping text
		/// already contained in it.
		/// </summary>
		private static Exception GenerateException(NoLicenseException nEx)
		{
			StringBuilder sb = new StringBuilder();
			foreach (ValidationRecord rec in nEx.ValidationRecords)
			{
				// The check is a substring match, so a message that is part of an earlier one is
				// also dropped.
				if (!sb.ToString().Contains(rec.Message)) sb.Append(rec.Message);
				foreach (ValidationRecord r in rec.SubRecords)
				{
					if (!sb.ToString().Contains(r.Message)) sb.Append(r.Message);
				}
			}
			return new Exception(sb.ToString());
		}

		/// <summary>
		/// Every failure is traced in full before it is rethrown. Only licence exceptions are
		/// turned into a plain message.
		/// </summary>
		private static Exception ExternalGenerateException(Exception ex)
		{
			PriradorTraceProvider.WriteTrace(ex.ToString());
			NoLicenseException nEx = ex as NoLicenseException;
			if (nEx != null) return GenerateException(nEx);
			return ex;
		}

		/// <summary>
		/// Wrapping legacy method GetLicense for extracting license status
		/// </summary>
		/// <param name="activatorType">Target product type name</param>
		/// <param name="serverID">Identifier of current Server</param>
		/// <returns>Status of current license</returns>
		public static int GetLicenseStatus(Type activatorType, string serverID)
		{
			if (activatorType == null)
				throw new ArgumentNullException("activatorType");
			if (String.IsNullOrEmpty(serverID))
				throw new ArgumentNullException("serverID");
			var requestInfo = new LicenseValidationRequestInfo()
			                  	{
			                  		DisableCache = true,
			                  		ServerId = serverID
			                  	};
			SecureLicense license;
			try
			{
				license = SecureLicenseManager.Validate(null, activatorType, requestInfo);
			}
			catch (Exception ex)
			{
				PriradorTraceProvider.WriteTrace(ex.Message);
				return (int) ELicenseStatus.Unknown;
			}
			if (license == null) return (int) ELicenseStatus.Unknown;
			// The checks run in order: still encrypted, then not trial, then unlocked, then
			// activated, so an unlocked licence that is not activated gives Deactivate.
			if (license.IsStillEncrypted) return (int) ELicenseStatus.NotRegistered;
			if (!license.IsTrial)
			{
				if (license.IsUnlocked)
				{
					if (license.IsActivated)
					{
						return (int) ELicenseStatus.Full;
					}
					return (int) ELicenseStatus.Deactivate;
				}
				return (int) ELicenseStatus.NotRegistered;
			}
			return (int) ELicenseStatus.TimeLimit;
		}

		/// <summary>
		/// Extracting remaining time for non-registered, trial user, etc. license
		/// </summary>
		/// <param name="activatorType">Target product type name</param>
		/// <param name="serverID">Identifier of current Server</param>
		/// <returns>Remaining days for current license (If return <= 0 - licence new or error in license aquisition) </returns>
		public static int GetLicenseTimeLimit(Type activatorType, string serverID)
		{
			if (activatorType == null)
				throw new ArgumentNullException("activatorType");
			if (String.IsNullOrEmpty(serverID))
				throw new ArgumentNullException("serverID");
			int res = -1;
			var requestInfo = new LicenseValidationRequestInfo()
			                  	{
			                  		DisableCache = true,
			                  		ServerId = serverID
			                  	};
			SecureLicense license = null;
			try
			{
				license = SecureLicenseManager.Validate(null, activatorType, requestInfo);
			}
			catch (Exception ex)
			{
				PriradorTraceProvider.WriteTrace(ex.Message);
			}
			if (license != null)
			{
				TimeMonitor check = license.GetTimeMonitor();
				if (check != null)
				{
					res = (int) check.TimeRemaining.TotalDays;
				}
			}
			return res;
		}

		/// <summary>
		/// Deactivating target licence (Deleting LicenceFile property from SharePoint with deactivation online)
		/// </summary>
		/// <param name="activatorType">Target product type name</param>
		/// <param name="serverID">The current ServerId on SharePoint farm</param>
		public static void Deactivate(Type activatorType, string serverID)
		{
			if (activatorType == null)
				throw new ArgumentNullException("activatorType");
			if (String.IsNullOrEmpty(serverID))
				throw new ArgumentNullException("serverID");
			var license = (SecureLicense) GetLicense(activatorType, serverID);
			if (license != null)
			{
				try
				{
					SecureLicenseManager.Deactivate(license, null, activatorType, null);
				}
				catch (Exception ex)
				{
					PriradorTraceProvider.WriteTrace("VLM: Deactivate failed " + ex.ToString());
				}
				license.LicenseFile.Delete(false, true);
			}
			else
			{
				// If no licence validates, only the stored server property is removed.
				RemoveLicenseFile(serverID, activatorType);
			}
		}

		/// <summary>
		/// Registering target product 
		/// </summary>
		/// <param name="activatorType">Target product type name</param>
		/// <param name="inputInfo">Data for registration: Name, Organization, License Key and Email</param>
		/// <param name="serverID">Identifier of current Server</param>
		/// <returns>True if a license was obtained</returns>
		public static bool Register(Type activatorType, Dictionary<string, string> inputInfo, string serverID)
		{
			if (activatorType == null)
				throw new ArgumentNullException("activatorType");
			if (inputInfo == null)
				throw new ArgumentNullException("inputInfo");
			if (String.IsNullOrEmpty(serverID))
				throw new ArgumentNullException("serverID");
			var requestInfo = new LicenseValidationRequestInfo()
			                  	{
			                  		ServerId = serverID,
			                  		RegisterNow = true,
			                  		DisableCache = true
			                  	};
			if (inputInfo.ContainsKey(NameKey))
			{
				requestInfo.RegistrationInfo[NameKey] = inputInfo[NameKey];
			}
			if (inputInfo.ContainsKey(OrganizationKey))
			{
				requestInfo.RegistrationInfo[OrganizationKey] = inputInfo[OrganizationKey];
			}
			if (inputInfo.ContainsKey(SerialNumberKey))
			{
				requestInfo.RegistrationInfo["serialNumber"] = inputInfo[SerialNumberKey];
			}
			if (inputInfo.ContainsKey(EmailKey))
			{
				requestInfo.RegistrationInfo[EmailKey] = inputInfo[EmailKey];
			}
			try
			{
				var license = SecureLicenseManager.Validate(null, activatorType, requestInfo);
				return license != null;
			}
			catch (Exception ex)
			{
				// Exceptions come back with the merged licence messages, so callers can show one
				// readable reason.
				throw ExternalGenerateException(ex);
			}
		}

		/// <summary>
		/// Retrieving activation code(LicenceFile) from ZaltaVex for target product type name
		/// </summary>
		/// <param name="activatorType">Target product type name</param>
		/// <param name="activateCode">Activation code</param>
		/// <param name="serverID">Identifier of current Server</param>
		/// <returns>True if the activation succeeded</returns>
		public static bool ActivateByCode(Type activatorType, string activateCode, string serverID)
		{
			if (activatorType == null)
				throw new ArgumentNullException("activatorType");
			if (string.IsNullOrEmpty(activateCode))
				throw new ArgumentNullException("activateCode");
			if (String.IsNullOrEmpty(serverID))
				throw new ArgumentNullException("serverID");
			var requestInfo = new LicenseValidationRequestInfo()
			                  	{
			                  		ServerId = serverID,
			                  		ActivateCode = activateCode,
			                  		DisableCache = true
			                  	};
			try
			{
				var license = SecureLicenseManager.Validate(null, activatorType, requestInfo);
				// A trial result counts as a failed activation, even when a licence was returned.
				if (license == null || license.IsTrial)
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
				throw ExternalGenerateException(ex);
			}
		}


		/// <summary>
		/// Getting required information about licese
		/// </summary>
		/// <param name="serverID">Indentifier of Prirador Server</param>
		/// <param name="typeName">Name of licence type</param>
		/// <returns>
		/// Required information:
		/// name,
		///	organization,
		///	sn,
		///	email,
		///	prefix
		///	</returns>
		public static Dictionary<string, string> GetLicenceActivateInfo(string serverID, string typeName)
		{
			var dict = new Dictionary<string, string>();
			SPServer server = GetServer(serverID);
			string res = GetServerProperty(server);
			List<string> result = GetInformationAboutLicense(res, typeName);
			dict.Add(NameKey, result[0]);
			dict.Add(OrganizationKey, result[1]);
			dict.Add(SerialNumberKey, result[2]);
			dict.Add(EmailKey, result[3]);
			dict.Add(PrefixKey, result[4]);
			dict.Add(MachineKey, new MachineProfile(server).Hash);
			return dict;
		}

		/// <summary>
		/// Retrieving Machine key 
		/// </summary>
		/// <param name="serverID">Indentifier of Prirador Server</param>
		/// <returns>Machine key</returns>
		public static string GetMachineKey(string serverID)
		{
			SPServer server = GetServer(serverID);
			return new MachineProfile(server).Hash;
		}

		/// <summary>
		/// Retrieving LicenceFile from ZaltaVex for target product type name
		/// </summary>
		/// <param name="activatorType">Target product type name</param>
		/// <param name="serverID">Identifier of current Server</param>
		/// <returns>True if the activation succeeded</returns>
		public static bool ActivateOnline(Type activatorType, string serverID)
		{
			if (activatorType == null)
				throw new ArgumentNullException("activatorType");
			if (String.IsNullOrEmpty(serverID))
				throw new ArgumentNullException("serverID");
			var requestInfo = new LicenseValidationRequestInfo()
			                  	{
			                  		ServerId = serverID,
			                  		ActivateOnline = true,
                                    DisableCache = true
			                  	};
			try
			{
				var license = SecureLicenseManager.Validate(null, activatorType, requestInfo);
				if (license == null || license.IsTrial)
				{
					throw new Exception("Activation failed");
				}
				return true;
			}
			catch (Exception ex)
			{
				throw ExternalGenerateException(ex);
			}
		}

		/// <summary>
		/// Get prefixes of target product type
		/// </summary>
		/// <param name="typeName">Target product type name</param>
		/// <returns>Prefixes of target product type</returns>
		public static List<string> GetLicensePrefixes(string typeName)
		{
			SecureLicenseContext context = GetCurrentContext(typeName);
			Type type =
				Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == typeName);
			if (type == null)
			{
				throw new NullReferenceException("GetLicensePrefixes: type null");
			}
			LicenseFile file = SecureLicenseManager.GetEmbeddedLicense(type);
			List<string> lst = new List<string>();
			foreach (SecureLicense lic in file.Licenses)
			{
				DecryptLicense(lic, context);
				// Only licences that can be unlocked by serial contribute a prefix, and duplicates
				// are kept.
				if (lic.CanUnlockBySerial)
				{
					lst.Add(lic.SerialNumberInfo.Prefix);
				}
			}
			return lst;
		}

		/// <summary>
		/// Retrieving product version from Assembly with target product 
		/// </summary>
		/// <returns>Product version</returns>
		public static string GetProductVersion()
		{
			var version = Assembly.GetExecutingAssembly();
			// This reads the file version of this assembly, not its assembly version.
			var info = FileVersionInfo.GetVersionInfo(version.Location);
			return info.FileVersion;
		}

		/// <summary>
		/// Checks if the license supports Enterprise
		/// </summary>
		/// <returns>Checks if the license supports Enterprise</returns>
		public static bool IsSupportEnterprise()
		{
			return true;
		}


		/// <summary>
		/// Checks if the current activated(!!!) license is enterprise
		/// </summary>
		///	<param name="activatorType">Target product type name</param>
		/// <param name="serverID">Identifier of current Server</param>
		/// <returns>Checks if the current activated(!!!) license is enterprise</returns>
		public static bool IsEnterpriseLicense(Type activatorType, string serverID)
		{
			return LicenseHelper.IsEnterprise();
		}


		/// <summary>
		/// Get activated licence name
		/// </summary>
		///	<param name="activatorType">Target product type name</param>
		/// <param name="serverID">Identifier of current Server</param>
		/// <returns>Activated licence name</returns>
		public static string GetActivatedOriginalLicenseName(Type activatorType, string serverID)
		{
			var license = GetOriginalLicense(activatorType, serverID) as SecureLicense;
			if (license == null)
			{
				return string.Empty;
			}
			// The licence type name is returned when it is activated or unlocked. Otherwise the
			// result is an empty string.
			if (license.IsActivated || license.IsUnlocked)
			{
				return license.Type;
			}
			return string.Empty;
		}

		/// <summary>
		/// Deactivates current active original license
		/// </summary>
		///	<param name="activatorType">Target product type name</param>
		/// <param name="serverID">Identifier of current Server</param>
		public static void DeactivateOriginal(Type activatorType, string serverID)
		{
			if (activatorType == null)
				throw new ArgumentNullException("activatorType");
			if (String.IsNullOrEmpty(serverID))
				throw new ArgumentNullException("serverID");
			var license = (SecureLicense) GetOriginalLicense(activatorType, serverID);
			if (license != null)
			{
				try
				{
					SecureLicenseManager.Deactivate(license, null, activatorType, null);
				}
				catch (Exception ex)
				{
					PriradorTraceProvider.WriteTrace("VLM: DeactivateOriginal failed " + ex.ToString());
				}
				license.LicenseFile.Delete(false, true);
			}
			else
			{
				RemoveLicenseFile(serverID, activatorType);
			}
		}
	}
}
