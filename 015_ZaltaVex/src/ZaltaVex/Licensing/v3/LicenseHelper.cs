/*
 * Holds the current check's product type, target server and original-only flag in static fields
 * set by InitProductInfo, and derives storage keys from them. InitProductInfo has to run first.
 * IsEnterprise reads Type.Name whenever the enterprise property is absent, and GenerateLimitKey
 * returns an empty string while no type is set. Because the fields are static, every caller in the
 * process shares the values from the last initialization.
 */
using System;
using System.Resources;
using System.Reflection;
using Microsoft.Win32;
using System.Web;
using System.Diagnostics;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;
using Microsoft.SharePoint;

namespace ZaltaVex.Licensing.v3
{
    internal class LicenseHelper
    {
        internal static SPServer Server = null;
        internal static Type Type = null;
        internal static String ConfirmCode = null;
        internal static bool OnlyOriginal = false;

        internal static bool IsEnterprise()
        {
            // With OnlyOriginal set, enterprise is never reported, whatever is stored.
            if (OnlyOriginal)
                return false;

            // The server property is checked first, so the type name is read only when that
            // property is absent.
            if (PersistedStorage.IsPropertyExist(Server, "TorbeRelEnterpriseLicense") || Type.Name.Contains("ELicense"))
                return true;
            return false;
        }

        internal static string GenerateLimitKey(string limitName)
        {
            if (Type == null)
                return String.Empty;

            String typeName = Type.FullName;
            FileVersionInfo vInfo = FileVersionInfo.GetVersionInfo(Type.Assembly.Location);
            string majorVersion = vInfo.FileMajorPart.ToString();
            string minorVersion = vInfo.FileMinorPart.ToString();
            string suffix = limitName;

            // Example: type A.B.C in a file with version 3.2 and limit "Unlock" gives
            // "A.B.C.3.2.Unlock". Build and revision are left out, so every build of one minor
            // version shares the key.
            return typeName + "." + majorVersion + "." + minorVersion + "." + suffix;
        }

        internal static string GenerateSPServerKey()
        {
            String propertyKey = "";
            if (Type != null)
            {
                FileVersionInfo vInfo = FileVersionInfo.GetVersionInfo(Type.Assembly.Location);
                int majorVersion = vInfo.FileMajorPart;

                // The key is the simple name plus the file major version, e.g. "Lib.4". With no
                // type set, the executing assembly is used instead.
                propertyKey = Type.Assembly.GetName().Name + "." + majorVersion;
            }
            else
            {
                Assembly ass = System.Reflection.Assembly.GetExecutingAssembly();
                FileVersionInfo vInfo = FileVersionInfo.GetVersionInfo(ass.Location);
                int majorVersion = vInfo.FileMajorPart;

                propertyKey = ass.GetName().Name + "." + majorVersion;
            }

            return propertyKey;
        }

        internal static void CreateUnlockTimeProperty()
        {
            // The stored value is the local current time in ticks, encrypted.
            string timeValue = PersistedStorage.EncryptString(DateTime.Now.Ticks.ToString());
            // Enterprise unlock time goes on the target server under a fixed key. Otherwise it
            // goes on the local farm under a key tied to the type and version.
            string UnlockTimerKey = IsEnterprise()
                                        ? "TorbeRelEnterpriseLicenseUnlockTime"
                                        : GenerateLimitKey("Unlock");

            if (!IsEnterprise())
                PersistedStorage.CreateOrUpdateProperty(SPFarm.Local, UnlockTimerKey, timeValue);
            else
                PersistedStorage.CreateOrUpdateProperty(Server, UnlockTimerKey, timeValue);
        }

        internal static void InitProductInfo(SecureLicenseContext context, Type type)
        {
            Type = type;

            // Without a ServerId, the local server is the target. Otherwise the farm's servers are
            // matched on the string form of their Id, and the last match wins.
            if (string.IsNullOrEmpty(context.RequestInfo.ServerId))
                Server = SPServer.Local;
            else
            {
                foreach (SPServer s in SPFarm.Local.Servers)
                {
                    if (s.Id.ToString().Equals(context.RequestInfo.ServerId))
                    {
                        Server = s;
                    }
                }
            }

            // Server is not cleared beforehand, so an unmatched ServerId keeps any server set by
            // an earlier call. Only a null Server raises the error.
            if (Server == null)
            {
                AddError("VLM: Target server not found, InitProductInfo", context, true);
            }

            // Set after the server check, so a thrown error leaves the previous flag in place.
            OnlyOriginal = context.RequestInfo.OnlyOriginal;
        }

        // Added to produce standard behaviour for DL errors
        internal static void AddError(string message, SecureLicenseContext context, bool throwError)
        {
            // The message is traced and added to the context's validation records before any
            // throw, so it is recorded in both the throwing and non-throwing cases.
            PriradorTraceProvider.WriteTrace(message);

            context.ValidationRecords.Add(new ValidationRecord(message));
            if (throwError) throw new SecureLicenseException(message);
        }
    }
}
