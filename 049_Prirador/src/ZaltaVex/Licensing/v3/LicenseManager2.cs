/*
 * Holds process-wide license state in static fields that Initialize fills from a license context
 * and the licensed type. It then answers whether an enterprise license applies, builds
 * version-qualified property keys and records failures. Initialize must run first, since
 * IsLicensed dereferences LicensedType and TargetServer. Unlock times are stored encrypted, on the
 * target server when licensed and on the farm otherwise.
 */
using ZaltaVex.Licensing.v3;
using ZaltaVex.Licensing.v3.Setup;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Web.UI;
using System.Xml.Serialization;
using Prirador.Licensing.Helpers;

namespace ZaltaVex.Licensing.v3
{
	internal class LicenseManager2
	{
		internal static SPServer TargetServer = null;
		internal static Type LicensedType = null;
		internal static string StatusText = null;
		internal static bool ForceLicensed = false;

		internal static bool IsLicensed()
		{
			// When ForceLicensed is set, the method reports unlicensed before any other check.
			if (ForceLicensed)
			{
				return false;
			}
			if (PersistedStorage.IsPropertyExist(TargetServer, "PriradorSoftwareEnterpriseLicense") || LicensedType.Name.Contains("ELicense"))
			{
				return true;
			}
			return false;
		}

		internal static string GetVersionedName(string c)
		{
			string result;
			if (LicensedType == null)
			{
				result = string.Empty;
			}
			else
			{
				// For a type Ns.Widget in a file versioned 2.5 and the argument "Unlock", the key
				// is "Ns.Widget.2.5.Unlock".
				result = string.Concat(LicensedType.FullName + ".", FileVersionInfo.GetVersionInfo(LicensedType.Assembly.Location).FileMajorPart.ToString() + ".", FileVersionInfo.GetVersionInfo(LicensedType.Assembly.Location).FileMinorPart.ToString() + ".", c);
			}
			return result;
		}

		internal static string GetAssemblyVersionKey()
		{
			string result;
			if (LicensedType != null)
			{
				result = string.Concat(LicensedType.Assembly.GetName().Name + ".", FileVersionInfo.GetVersionInfo(LicensedType.Assembly.Location).FileMajorPart);
			}
			else
			{
				Assembly executingAssembly = Assembly.GetExecutingAssembly();
				result = string.Concat(executingAssembly.GetName().Name + ".", FileVersionInfo.GetVersionInfo(executingAssembly.Location).FileMajorPart);
			}
			return result;
		}

		internal static void StoreUnlockTime()
		{
			DateTime now = DateTime.Now;
			// The ticks are encrypted, so the stored time is not plain text in the property bag.
			string encrypted = PersistedStorage.Encrypt(now.Ticks.ToString());
			string propertyName = (IsLicensed() ? "PriradorSoftwareEnterpriseLicenseUnlockTime" : GetVersionedName("Unlock"));
			if (!IsLicensed())
			{
				PersistedStorage.CreateOrUpdateProperty(SPFarm.Local, propertyName, encrypted);
			}
			else
			{
				PersistedStorage.CreateOrUpdateProperty(TargetServer, propertyName, encrypted);
			}
		}

		internal static void Initialize(SecureLicenseContext value, Type type)
		{
			LicensedType = type;
			if (!string.IsNullOrEmpty(value.Options.TargetServerId))
			{
				// Server ids are compared as strings. If none matches, TargetServer keeps whatever
				// value it held before.
				foreach (SPServer current in SPFarm.Local.Servers)
				{
					if (current.Id.ToString().Equals(value.Options.TargetServerId))
					{
						TargetServer = current;
					}
				}
			}
			else
			{
				TargetServer = SPServer.Local;
			}
			if (TargetServer == null)
			{
				// Passing true makes RecordFailure throw after logging, so ForceLicensed is not
				// read.
				RecordFailure("VLM: Target server not found, InitProductInfo", value, true);
			}
			ForceLicensed = value.Options.ForceLicensed;
		}

		internal static void RecordFailure(string fmt, SecureLicenseContext value, bool throwException)
		{
			ValidationRecord item = new ValidationRecord(fmt);
			PriradorTraceProvider.WriteTrace(fmt);
			value.Records.Add(item);
			if (throwException)
			{
				throw new SecureLicenseException(fmt);
			}
		}
	}
}
