using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using ZaltaVex.Licensing.v3;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;
using Prirador.Licensing.Registration;

namespace Prirador.Licensing
{
	/// <summary>
	/// Product license manager
	/// Public product methods type class
	/// </summary>
	public static class ProductManager
	{
		/// <summary>
		/// Keys into a licence's RegistrationInfo and into the dictionary that
		/// GetLicenceActivateInfo returns.
		/// </summary>
		private const string _serialNumberProp = "sn";
		private const string _machineKeyProp = "mc";
		private const string _nameProp = "name";
		private const string _organizationProp = "organization";
		private const string _emailProp = "email";
		private const string _prefixProp = "prefix";

		#region License info methods

		/// <summary>
		/// Returns details of the first licence in the file that has a serial number, in the fixed
		/// order name, organization, serial, email, prefix. GetLicenceActivateInfo reads them by
		/// index, so the order must stay. Returns null when no licence has a serial.
		/// </summary>
		private static List<String> GetLicenceActivateInfoFromFile(string licensePath, string typeName)
		{
			ValidationContext licenseLM = GetLicenseByTypeName(typeName);

			LicenseFile licenseFile = new LicenseFile();
			licenseFile.Load(licensePath);

			foreach (SecureLicense license in licenseFile.Licenses)
			{
				// Decrypt first, so that SerialNumber and RegistrationInfo can be read.
				AddLicenseRegistrationInfo(license, licenseLM);

				if (!string.IsNullOrEmpty(license.SerialNumber))
				{
					return new List<string>
					{
						license.RegistrationInfo[_nameProp],
						license.RegistrationInfo[_organizationProp],
						license.SerialNumber,
						license.RegistrationInfo[_emailProp],
						license.SerialNumberInfo.Prefix
					};
				}
			}
			return null;
		}

		/// <summary>
		/// Finds the type in the executing assembly whose simple name equals typeName.
		/// SingleOrDefault throws if two types share that name, and gives null if none does.
		/// StackTrace(1, false) leaves this frame out.
		/// </summary>
		private static ValidationContext GetLicenseByTypeName(string typeName)
		{
			Type type = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == typeName);
			return new ValidationContext(null, type, null, new ValidationOptions(), new StackTrace(1, false));
		}

		/// <summary>
		/// Method decrypts license data that is still encrypted
		/// </summary>
		/// <param name="temp">License to process</param>
		/// <param name="licenseLM">Licensing context that holds the key and the encrypted data</param>
		private static void AddLicenseRegistrationInfo(object temp, ValidationContext licenseLM)
		{
			SecureLicense license = temp as SecureLicense;

			// Does nothing for objects that are not a SecureLicense, or when the context has no
			// key.
			if (license == null || licenseLM.masterKey == null)
			{
				return;
			}

			// Only a licence that is still encrypted is processed, and only when the guard accepts
			// the caller. Otherwise the licence is left as it is.
			if (ArgumentGuard.IsCalledFromCallingAssembly() && license.IsStillEncrypted)
			{
				byte[] decompressedData = null;
				try
				{
					using (RijndaelManaged rm = new RijndaelManaged())
					{
						// The IV must match the one used to encrypt compressedData: 16 zero bytes.
						rm.IV = new byte[16];
						rm.Key = licenseLM.masterKey;

						using (ICryptoTransform decryptor = rm.CreateDecryptor())
						{
							decompressedData = decryptor.TransformFinalBlock(licenseLM.compressedData, 0, licenseLM.compressedData.Length);
						}
					}
					license.ProcessDataFromEncryptedSource(decompressedData);
				}
				finally
				{
					// The plaintext is wiped even if ProcessDataFromEncryptedSource throws. It
					// stays null when TransformFinalBlock itself threw.
					if (decompressedData != null)
					{
						Array.Clear(decompressedData, 0, decompressedData.Length);
					}
				}
			}
		}

		/// <summary>
		/// Get SecureLicense for specified licenseType and serverID
		/// </summary>
		/// <param name="activatorType">LM activator from <see cref="Type"/></param>
		/// <param name="serverID">Id of server from <see cref="ServerDialog"/></param>
		/// <returns>SecureLicense of given parameters</returns>
		private static object GetSecureLicense(Type activatorType, string serverID)
		{
			if (activatorType == null)
				throw new ArgumentNullException("activatorType");
			if (string.IsNullOrEmpty(serverID))
				throw new ArgumentNullException("serverID");

			var initRes = new ValidationOptions()
							  {
								  SaveDiagFileToDir = true, 
								  serverID = serverID
							  };

			object returnResult = LicenseValidator2.Validate(null, activatorType, initRes);

			return returnResult;
		}

		/// <summary>
		/// Same as GetSecureLicense, but sets IsEnterpriseKey. LicenseState.InitializeProduct
		/// copies this into SkipValidation, so IsEnterpriseEdition returns false during this
		/// validation.
		/// </summary>
		private static object GetMySrvSecureLicense(Type activatorType, string serverID)
		{
			if (activatorType == null)
				throw new ArgumentNullException("activatorType");
			if (string.IsNullOrEmpty(serverID))
				throw new ArgumentNullException("serverID");

			var initRes = new ValidationOptions()
			{
				SaveDiagFileToDir = true,
				IsEnterpriseKey = true,
				serverID = serverID
			};

			object returnResult = LicenseValidator2.Validate(null, activatorType, initRes);
			return returnResult;
		}

		/// <summary>
		/// Its value is passed on as the licence file path. The property name is the enterprise
		/// name, or assembly name plus file major version, e.g. "X" at 3.1 gives "X.3". Throws when
		/// the property is absent.
		/// </summary>
		private static string GetStoredMachineKey(SPServer server)
		{
			string propertyName = LicenseState.GetAssemblyNameVersion();
			if (LicenseState.IsEnterpriseEdition())
				propertyName = "PriradorSoftwareEnterpriseLicense";
			if (PersistedStorage.IsPropertyExist(server, propertyName))
				return server.Properties[propertyName].ToString();
			else
				throw new Exception("In target server license not exist");
		}

		/// <summary>
		/// Matches against Guid.ToString(), which is lowercase with hyphens, so serverID must be in
		/// that form. The last match wins; throws when nothing matches.
		/// </summary>
		private static SPServer GetServerById(string serverID)
		{
			SPServer server = null;
			foreach (var item in SPFarm.Local.Servers)
			{
				if (item.Id.ToString() == serverID)
				{
					server = item;
				}
			}

			if (server == null)
				throw new Exception("Target server not found");
			return server;
		}

		#endregion

		#region Deactivate license

		/// <summary>
		/// Fallback used when no licence could be read: removes the server property. The type name
		/// must be exactly "ELicense" for the enterprise property to be chosen.
		/// </summary>
		private static void Deactivate(string serverID, Type activatorType)
		{
			if (activatorType == null)
				throw new ArgumentNullException("activatorType");
			if (string.IsNullOrEmpty(serverID))
				throw new ArgumentNullException("serverID");

			string propertyName = String.Empty;

			if (activatorType.Name.Equals("ELicense"))
			{
				propertyName = "PriradorSoftwareEnterpriseLicense";
			}
			else
			{
				propertyName = LicenseState.GetAssemblyNameVersion();
			}

			PersistedStorage.RemoveProperty(GetServerById(serverID), propertyName);
		}

		#endregion

		/// <summary>
		/// Joins the record and sub-record messages with no separator. A message already contained
		/// in the text so far is skipped, e.g. "A", "B", "A" gives "AB".
		/// </summary>
		private static Exception CreateNoLicenseException(NoLicenseException ex)
		{
			StringBuilder messageBuilder = new StringBuilder();
			foreach (ValidationRecord record in ex.ValidationRecords)
			{
				if (!messageBuilder.ToString().Contains(record.Message))
				{
					messageBuilder.Append(record.Message);
				}

				foreach (ValidationRecord subRecord in record.SubRecords)
				{
					if (!messageBuilder.ToString().Contains(subRecord.Message))
					{
						messageBuilder.Append(subRecord.Message);
					}
				}
			}
			return new Exception(messageBuilder.ToString());
		}

		/// <summary>
		/// Logs the full exception. A NoLicenseException becomes a plain Exception holding its
		/// collected messages; any other exception is returned unchanged for the caller to throw.
		/// </summary>
		private static Exception ProcessException(Exception exception)
		{
			PriradorTraceProvider.LogMessage(exception.ToString());

			NoLicenseException ex = exception as NoLicenseException;
			if (ex != null)
			{
				return CreateNoLicenseException(ex);
			}
			return exception;
		}
		/// <summary>
		/// Get license status: Deactivated, Trial, Activated, NotActivated, Expired
		/// </summary>
		/// <param name="activatorType">LM activator from <see cref="Type"/></param>
		/// <param name="serverID">Id of server from <see cref="ServerDialog"/></param>
		/// <returns>License status for specified activatorType and serverID</returns>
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
			var initRes = new ValidationOptions
							  {
								  SaveDiagFileToDir = true, 
								  serverID = serverID
							  };
			SecureLicense license;
			// Any validation failure reads as Deactivated instead of propagating.
			try
			{
				license = LicenseValidator2.Validate(null, activatorType, initRes);
			}
			catch (Exception ex)
			{
				PriradorTraceProvider.LogMessage(ex.Message);
				// Exception throwing when no license
				return (int) LicenseStatus.Deactivated;
			}

			if (license == null)
			{				
				return (int) LicenseStatus.Deactivated;
			}

			SecureLicense activatedLicense = license;
			// The order of checks matters: encrypted before trial, and trial before unlocked. A
			// trial licence that is also unlocked reports Trial.
			if (activatedLicense.IsStillEncrypted)
			{
				return (int) LicenseStatus.NotActivated;
			}
			else
			{
				// License status "Trial" or unlocked
				if (activatedLicense.IsTrial)
				{
					return (int) LicenseStatus.Trial;
				}

				if (activatedLicense.IsUnlocked)
				{
					// Unlocked time limited key
					if (activatedLicense.IsActivated)
					{
						return (int) LicenseStatus.Activated;
					}
					// Unlocked but no longer activated, as with a time-limited key that has run
					// out.
					return (int) LicenseStatus.Expired;
				}

				// Decrypted, not a trial and not unlocked.
				return (int) LicenseStatus.NotActivated;
			}
		}

		/// <summary>
		/// Get days left for time-limited license
		/// </summary>
		/// <param name="activatorType">LM activator from <see cref="Type"/></param>
		/// <param name="serverID">Id of server from <see cref="ServerDialog"/></param>
		/// <returns>Number of days left for time-limited license</returns>
		public static int GetLicenseTimeLimit(Type activatorType, string serverID)
		{
			if (activatorType == null)
				throw new ArgumentNullException("activatorType");
			if (string.IsNullOrEmpty(serverID))
				throw new ArgumentNullException("serverID");

			// -1 means validation failed, no licence came back, or the licence has no time-limited
			// key.
			int timeLimit = -1;

			var initRes = new ValidationOptions
							  {
								  SaveDiagFileToDir = true, 
								  serverID = serverID
							  };

			SecureLicense license = null;
			try
			{
				license = LicenseValidator2.Validate(null, activatorType, initRes);
			}
			catch (Exception ex)
			{
				PriradorTraceProvider.LogMessage(ex.Message);
			}

			if (license != null)
			{
				var timeLimitKey = license.GetTimeLimitedKey();
				if (timeLimitKey!= null)
				{
					// The cast truncates: 2.9 days gives 2.
					timeLimit = (int)timeLimitKey.LimitTimeSpan.TotalDays;
				}
			}

			return timeLimit;
		}

		/// <summary>
		/// Deactivate license from serverID
		/// </summary>
		/// <param name="serverID"></param>
		public static void Deactivate(Type activatorType, string serverID)
		{
			if (activatorType == null)
				throw new ArgumentNullException("activatorType");
			if (string.IsNullOrEmpty(serverID))
				throw new ArgumentNullException("serverID");

			SecureLicense license = null;
			// A failure to read the licence is ignored, and the code falls back to removing the
			// server property.
			try
			{
				license = GetSecureLicense(activatorType, serverID) as SecureLicense;
			}
			catch
			{
			}

			if (license != null)
			{
				try
				{
					LicenseValidator2.Deactivate(license, null, activatorType, null);
				}
				catch (Exception ex)
				{
					PriradorTraceProvider.LogMessage("VLM: Deactivate failed " + ex.ToString());
				}
				// Saved even when Deactivate failed and was only logged.
				license.LicenseFile.Save(false, true);
			}
			else
			{
				Deactivate(serverID, activatorType);
			}
		}

		/// <summary>
		/// Register license with <see cref="inputInfo">registration parameters</see> 
		/// on <see cref="SPServer">SPServer</see> with <paramref name="serverID"/>.
		/// For registering Trial license do not set serialNumber parameter.
		/// </summary>
		/// <param name="activatorType">LM activator from <see cref="Type"/></param>
		/// <param name="inputInfo">Registration information dictionary<br/>(mandatory - "name", "organization", "email", "serialNumber")</param>
		/// <param name="serverID">Id of server from <see cref="ServerDialog"/></param>
		public static bool Register(Type activatorType, Dictionary<string, string> inputInfo, string serverID)
		{
			if (activatorType == null)
				throw new ArgumentNullException("activatorType");
			if (inputInfo == null)
				throw new ArgumentNullException("inputInfo");
			if (string.IsNullOrEmpty(serverID))
				throw new ArgumentNullException("serverID");

			var initRes = new ValidationOptions
							  {
								  serverID = serverID, 
								  Registering = true, 
								  SaveDiagFileToDir = true
							  };
			if (inputInfo.ContainsKey("name"))
				initRes.RegistrationValues["name"] = inputInfo["name"];

			if (inputInfo.ContainsKey("organization"))
				initRes.RegistrationValues["organization"] = inputInfo["organization"];

			// Callers pass the serial under "sn"; it is stored as "serialNumber". A missing key
			// simply leaves that value unset.
			if (inputInfo.ContainsKey("sn"))
				initRes.RegistrationValues["serialNumber"] = inputInfo["sn"];

			if (inputInfo.ContainsKey("email"))
				initRes.RegistrationValues["email"] = inputInfo["email"];

			// call activator
			try
			{
				// True when a licence came back. Failures are rethrown through ProcessException,
				// so they are logged.
				return LicenseValidator2.Validate(null, activatorType, initRes) != null;
			}
			catch (Exception ex)
			{
				throw ProcessException(ex);
			}
		}


		/// <summary>
		/// If product doesn't require Serial Number on <paramref name="serverID"/> <see cref="Register"/> and <see cref="ActivateByCode(System.Type,string,string)"/>.
		/// </summary>
		/// <param name="activatorType">LM activator from <see cref="Type"/></param>
		/// <param name="activateCode">Activation code which were get from SUA</param>
		/// <param name="serverID">Id of server from <see cref="ServerDialog"/></param>
		public static bool ActivateByCode(Type activatorType, string activateCode, string serverID)
		{
			if (activatorType == null)
				throw new ArgumentNullException("activatorType");
			if (string.IsNullOrEmpty(activateCode))
				throw new ArgumentNullException("activateCode");
			if (string.IsNullOrEmpty(serverID))
				throw new ArgumentNullException("serverID");

			var initRes = new ValidationOptions
							  {
								  serverID = serverID, 
								  ActivateKeyToRegister = activateCode, 
								  SaveDiagFileToDir = true
							  };

			try
			{
				SecureLicense license = LicenseValidator2.Validate(null, activatorType, initRes);
				// A trial result counts as failure. This exception also passes through
				// ProcessException below.
				if (license == null || license.IsTrial)
				{
					throw new Exception("Activation failed");
				}

				return true;
			}
			catch (Exception ex)
			{
				throw ProcessException(ex);
			}
		}

		/// <summary>
		/// Get activated license info
		/// Method should be called from Page_Load event
		/// </summary>
		/// <param name="serverID">SP Server ID</param>
		/// <param name="typeName">Name of the Product's assembly</param>
		/// <returns>Dictionary with information for activate license</returns>
		public static Dictionary<string, string> GetLicenceActivateInfo(string serverID, string typeName)
		{
			Dictionary<string, string> licenseInfo = new Dictionary<string, string>();
			var server = GetServerById(serverID);
			// The stored server property is used as the licence file path. If no licence there has
			// a serial, productInfo is null and the indexing below throws.
			var productInfo = GetLicenceActivateInfoFromFile(GetStoredMachineKey(server), typeName);

			licenseInfo.Add("name", productInfo[0]);
			licenseInfo.Add("organization", productInfo[1]);
			licenseInfo.Add("sn", productInfo[2]);
			licenseInfo.Add("email", productInfo[3]);
			licenseInfo.Add(_prefixProp, productInfo[4]);
			// Computed now from the target server, not read from the licence file.
			licenseInfo.Add("mc", new MachineFingerprint(server).Key);

			return licenseInfo;
		}

		/// <summary>
		/// Get machine key
		/// </summary>
		/// <param name="serverID">SP Server ID</param>
		/// <returns>String represent generated machine's key</returns>
		public static string GetMachineKey(string serverID)
		{
			return new MachineFingerprint(GetServerById(serverID)).Key;
		}

		/// <summary>
		/// Method check connection with Service and call Activate
		/// </summary>
		/// <param name="activatorType">LM activator from <see cref="Type"/></param>
		/// <param name="serverID">Id of server from <see cref="ServerDialog"/></param>
		/// <returns></returns>
		public static bool ActivateOnline(Type activatorType, string serverID)
		{
			if (activatorType == null)
				throw new ArgumentNullException("activatorType");
			if (string.IsNullOrEmpty(serverID))
				throw new ArgumentNullException("serverID");

			var initRes = new ValidationOptions
							  {
								  serverID = serverID, 
								  Activating = true, 
								  SaveDiagFileToDir = true
							  };

			// call activator
			try
			{
				SecureLicense license = LicenseValidator2.Validate(null, activatorType, initRes);

				// A trial result counts as failure, as in ActivateByCode.
				if (license == null || license.IsTrial)
				{
					throw new Exception("Activation failed");
				}
				return true;
			}
			catch (Exception ex)
			{
				throw ProcessException(ex);
			}
		}

		/// <summary>
		/// Get serial number prefixes
		/// </summary>
		/// <param name="typeName">License TypeName</param>
		/// <returns>Authorized prefixes</returns>
		public static List<string> GetLicensePrefixes(string typeName)
		{
			ValidationContext licenseLM = GetLicenseByTypeName(typeName);

			// Throws when no type has this name. GetLicenseByTypeName above has already run with a
			// null type by then.
			Type type = Assembly.GetExecutingAssembly().GetTypes().SingleOrDefault(t => t.Name == typeName);
			if (type == null)
			{
				throw new NullReferenceException("GetLicensePrefixes: type null");
			}

			LicenseFile licenseFile = LicenseValidator2.GetLicFile(type);
			List<string> prefixes = new List<string>();

			foreach (SecureLicense license in licenseFile.Licenses)
			{
				AddLicenseRegistrationInfo(license, licenseLM);

				// Only licences that can be unlocked by serial contribute. Duplicate prefixes are
				// kept.
				if (license.CanUnlockBySerial)
				{
					prefixes.Add(license.SerialNumberInfo.Prefix);
				}
			}
			return prefixes;
		}

		/// <summary>
		/// Method get version from assembly file
		/// </summary>
		/// <returns>string represent current product version</returns>
		public static string GetProductVersion()
		{
			return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
		}

        public static bool IsSupportEnterprise()
		{
			return true;
		}

		/// <summary>
		/// Check activated license is enterprise
		/// </summary>
		/// <param name="activatorType">Agent type</param>
		/// <param name="serverID">Server id</param>
		/// <returns>true if license is enterprise</returns>
		public static bool IsEnterpriseLicense(Type activatorType, string serverID)
		{
			// Both arguments are ignored. The result comes from LicenseState statics set by the
			// most recent InitializeProduct.
			return LicenseState.IsEnterpriseEdition();
		}

		/// <summary>
		/// Get name of activated original license type
		/// </summary>
		/// <param name="activatorType">Agent type</param>
		/// <param name="serverID">Server id</param>
		/// <returns>name of activated license type if license is activated or empty string if nothing activated</returns>
		public static string GetActivatedOriginalLicenseName(Type activatorType, string serverID)
		{
			SecureLicense license = GetMySrvSecureLicense(activatorType, serverID) as SecureLicense;
			if (license == null)
			{
				return String.Empty;
			}

			// Returns the licence Type only when it is activated or unlocked.
			return (license.IsActivated || license.IsUnlocked) ? license.Type : String.Empty;
		}

		/// <summary>
		/// Deactivate license from serverID
		/// </summary>
		/// <param name="activatorType">Agent type</param>
		/// <param name="serverID">Server id</param>
		public static void DeactivateOriginal(Type activatorType, string serverID)
		{
			if (activatorType == null)
				throw new ArgumentNullException("activatorType");
			if (string.IsNullOrEmpty(serverID))
				throw new ArgumentNullException("serverID");

			// Unlike Deactivate, an exception while reading the licence propagates to the caller
			// here.
			SecureLicense license = GetMySrvSecureLicense(activatorType, serverID) as SecureLicense;

			if (license != null)
			{
				try
				{
					LicenseValidator2.Deactivate(license, null, activatorType, null);
				}
				catch (Exception ex)
				{
					PriradorTraceProvider.LogMessage("VLM: DeactivateOriginal failed " + ex.ToString());
				}
				license.LicenseFile.Save(false, true);
			}
			else
			{
				Deactivate(serverID, activatorType);
			}
		}
	}
}
