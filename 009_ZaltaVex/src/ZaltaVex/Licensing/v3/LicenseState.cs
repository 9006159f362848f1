/*
 * Holds static license state for a SharePoint server and stores an encrypted unlock timestamp.
 * Initialize must run first: it sets TargetType, picks Server from the context and sets
 * IsDisabled, all of which the other methods read. Enterprise licensing is detected per server.
 * The unlock time goes to the server under a fixed name, or to the local farm under a name built
 * from the target type and its file version.
 */
using System;
using System.Diagnostics;
using Microsoft.SharePoint.Administration;

namespace ZaltaVex.Licensing.v3
{
	internal class LicenseState
	{
		internal static bool HasLicense()
		{
			// A disabled state wins over any stored license property.
			bool flag = IsDisabled;
			if (flag)
			{
				return false;
			}
			if (Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist(Server, "PriradorSoftwareEnterpriseLicense") || TargetType.Name.Contains("ELicense"))
			{
				return true;
			}
			return false;
		}

		internal static string GetVersionedName(string suffix)
		{
			Type targetType = LicenseState.TargetType;
			string text;
			if (targetType == null)
			{
				text = string.Empty;
			}
			else
			{
				string fullName = targetType.FullName;
				FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(LicenseState.TargetType.Assembly.Location);
				string str = versionInfo.FileMajorPart.ToString();
				string str2 = versionInfo.FileMinorPart.ToString();
				string text2 = suffix;
				// For a type Ns.Product with file version 3.1 and the suffix Unlock, this yields
				// Ns.Product.3.1.Unlock.
				text = fullName + "." + str + "." + str2 + "." + text2;
			}
			return text;
		}

		internal static string GetVersionedAssemblyName()
		{
			string result = "";
			Type targetType = LicenseState.TargetType;
			if (targetType != null)
			{
				int fileMajorPart = FileVersionInfo.GetVersionInfo(LicenseState.TargetType.Assembly.Location).FileMajorPart;
				result = LicenseState.TargetType.Assembly.GetName().Name + "." + fileMajorPart.ToString();
			}
			else
			{
				// Without a target type, the executing assembly's name and major file version are
				// used.
				System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
				int fileMajorPart2 = FileVersionInfo.GetVersionInfo(executingAssembly.Location).FileMajorPart;
				result = executingAssembly.GetName().Name + "." + fileMajorPart2.ToString();
			}
			return result;
		}

		internal static void StoreUnlockTime()
		{
			DateTime now = DateTime.Now;
			// The stored value is the DateTime.Now tick count, encrypted by the storage helper.
			string text = now.Ticks.ToString();
			string value = Prirador.Licensing.Helpers.PersistedStorage.Encrypt(text);
			string text2;
			if (!LicenseState.HasLicense())
			{
				text2 = LicenseState.GetVersionedName("Unlock");
			}
			else
			{
				text2 = "PriradorSoftwareEnterpriseLicenseUnlockTime";
			}
			string text3 = text2;
			if (!LicenseState.HasLicense())
			{
				Prirador.Licensing.Helpers.PersistedStorage.CreateOrUpdateProperty(SPFarm.Local, text3, value);
				return;
			}
			Prirador.Licensing.Helpers.PersistedStorage.CreateOrUpdateProperty(LicenseState.Server, text3, value);
		}

		internal static void Initialize(LicenseContext2 context, Type targetType)
		{
			Type type = targetType;
			LicenseState.TargetType = type;
			if (string.IsNullOrEmpty(context.p_.গ))
			{
				LicenseState.Server = SPServer.Local;
			}
			else
			{
				// Servers are matched by the string form of their Id; if several match, the last
				// one is kept.
				foreach (SPServer sPServer in SPFarm.Local.Servers)
				{
					if (sPServer.Id.ToString().Equals(context.p_.গ))
					{
						LicenseState.Server = sPServer;
					}
				}
			}
			if (LicenseState.Server == null)
			{
				// This call throws, so IsDisabled is left unset when no server matches.
				LicenseState.ReportValidationError("VLM: Target server not found, InitProductInfo", context, true);
			}
			LicenseState.IsDisabled = context.p_.ঘ;
		}

		internal static void ReportValidationError(string message, LicenseContext2 context, bool throwError)
		{
			string text = message;
			Prirador.Licensing.Helpers.PriradorTraceProvider.WriteTrace2(text);
			// The message is both traced and recorded on the context before any throw.
			context.r_.ঀ(new ValidationRecord(message));
			if (throwError)
			{
				throw new SecureLicenseException(message);
			}
		}

		internal static SPServer Server;

		internal static Type TargetType;

		internal static string ProductName = null;

		internal static bool IsDisabled;
	}
}
