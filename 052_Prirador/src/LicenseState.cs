/*
 * Holds static licensing state for one product and derives the keys used to persist it.
 * InitializeProduct must run first, since it sets ActivatorType, TargetServer and SkipValidation,
 * which the other methods read. Enterprise data lives in properties on TargetServer, while
 * non-enterprise unlock times go to a version-specific property on the local farm.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using ZaltaVex.Licensing.v3;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;

/// <summary>
/// Holds the licensing state of the product being validated
/// </summary>
internal class LicenseState
{
	internal static SPServer TargetServer;
	internal static Type ActivatorType;
	internal static string ProductIdentifier;
	internal static bool SkipValidation;

	/// <summary>
	/// Expects InitializeProduct to have set ActivatorType and TargetServer. SkipValidation forces
	/// false; otherwise either the enterprise property on TargetServer or an activator type name
	/// containing ELicense is enough.
	/// </summary>
	internal static bool IsEnterpriseEdition()
	{
		if (SkipValidation)
		{
			return false;
		}
		if (PersistedStorage.IsPropertyExist(TargetServer, "PriradorSoftwareEnterpriseLicense") || ActivatorType.Name.Contains("ELicense"))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Joins the type's full name, the file's major and minor version and the suffix with dots, so
	/// type A.B in a file versioned 3.2 with suffix Unlock gives A.B.3.2.Unlock.
	/// </summary>
	internal static string GetVersionedKey(string suffix)
	{
		if (ActivatorType == null)
		{
			return string.Empty;
		}
		string typeName = ActivatorType.FullName;
		FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(ActivatorType.Assembly.Location);
		string major = versionInfo.FileMajorPart.ToString();
		string minor = versionInfo.FileMinorPart.ToString();
		return string.Concat(typeName + ".", major + ".", minor + ".", suffix);
	}

	/// <summary>
	/// Falls back to the executing assembly when no activator is set, giving for example Name.3 for
	/// file major version 3.
	/// </summary>
	internal static string GetAssemblyNameVersion()
	{
		string result = "";
		if (ActivatorType != null)
		{
			int major = FileVersionInfo.GetVersionInfo(ActivatorType.Assembly.Location).FileMajorPart;
			result = ActivatorType.Assembly.GetName().Name + "." + major.ToString();
		}
		else
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			int major = FileVersionInfo.GetVersionInfo(assembly.Location).FileMajorPart;
			result = assembly.GetName().Name + "." + major.ToString();
		}
		return result;
	}

	/// <summary>
	/// Stores the current local time as encrypted ticks, so that ticks and property location both
	/// follow the edition.
	/// </summary>
	internal static void StoreUnlockTime()
	{
		string encryptedTime = PersistedStorage.Encrypt(DateTime.Now.Ticks.ToString());
		string propertyName = IsEnterpriseEdition() ? "PriradorSoftwareEnterpriseLicenseUnlockTime" : GetVersionedKey("Unlock");
		if (!IsEnterpriseEdition())
		{
			PersistedStorage.CreateOrUpdateProperty(SPFarm.Local, propertyName, encryptedTime);
			return;
		}
		PersistedStorage.CreateOrUpdateProperty(TargetServer, propertyName, encryptedTime);
	}

	internal static void InitializeProduct(ValidationContext context, Type activatorType)
	{
		ActivatorType = activatorType;
		if (string.IsNullOrEmpty(context.Options.serverID))
		{
			TargetServer = SPServer.Local;
		}
		else
		{
			foreach (SPServer server in SPFarm.Local.Servers)
			{
				if (server.Id.ToString().Equals(context.Options.serverID))
				{
					TargetServer = server;
				}
			}
		}
		if (TargetServer == null)
		{
			// Throws, so SkipValidation keeps its earlier value when no server ID matches.
			RecordValidation("VLM: Target server not found, InitProductInfo", context, true);
		}
		SkipValidation = context.Options.IsEnterpriseKey;
	}

	internal static void RecordValidation(string message, ValidationContext context, bool throwException)
	{
		PriradorTraceProvider.LogMessage(message);
		context.Options.AddValidationRecord(new ValidationRecord(message));
		if (throwException)
		{
			throw new SecureLicenseException(message);
		}
	}
}
