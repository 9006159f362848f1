/*
 * Static state and helpers for licensing on SharePoint. InitProductInfo sets Type, Server and
 * OnlyOriginal, and IsEnterprise, GenerateLimitKey and CreateUnlockTimeProperty read them. Keys
 * combine a type or assembly name with file version numbers, and the unlock time is stored
 * encrypted either on the farm or on the target server.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
namespace ZaltaVex.Licensing.v3{
  class LicenseHelper{
    internal static SPServer Server = null;
    internal static System.Type Type;
    internal static string ConfirmCode;
    internal static bool OnlyOriginal;
    /// <summary>
    /// When OnlyOriginal is set the result is false; otherwise the result is true if the server
    /// holds the enterprise property or the type name contains the enterprise class fragment.
    /// </summary>
    internal static bool IsEnterprise() { 
      if (OnlyOriginal) { return false; }
      if (Prirador.Licensing.Helpers.PersistedStorage.IsPropertyExist(Server, Prirador.Licensing.Helpers.Constants.EnterprisePropertyName) || Type.Name.Contains(Prirador.Licensing.Helpers.Constants.EnterpriseClassName)) { return true; }
      return false; 
    }
    /// <summary>
    /// For example, type A.B with file version 3.2 and limit "Unlock" gives "A.B.3.2.Unlock"; a
    /// null Type gives an empty string.
    /// </summary>
    internal static string GenerateLimitKey(string limitName) { 
      if (LicenseHelper.Type == null) { return string.Empty; }
      string type = LicenseHelper.Type.FullName;
      FileVersionInfo v = FileVersionInfo.GetVersionInfo(LicenseHelper.Type.Assembly.Location);  
      string major = v.FileMajorPart.ToString();  
      string minor = v.FileMinorPart.ToString();  
      string limit = limitName;
      return type + "." + major + "." + minor + "." + limit;
    }
    /// <summary>
    /// Uses the licensed type's assembly name and file major version, or those of the executing
    /// assembly when Type is null; for example, "Name.3".
    /// </summary>
    internal static string GenerateSPServerKey(){
      string key = "";
      if (Type != null) { // Main assembly
        int major = FileVersionInfo.GetVersionInfo(Type.Assembly.Location).FileMajorPart;  
        key = Type.Assembly.GetName().Name + "." + major;  
      } else {     // Secondary assembly
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        int major = FileVersionInfo.GetVersionInfo(asm.Location).FileMajorPart;  
        key = asm.GetName().Name + "." + major;  
      }
      return key; 
    }
    /// <summary>
    /// Stores the current local time in ticks, encrypted, either under the enterprise property on
    /// the target server or under the version-specific limit key on the local farm.
    /// </summary>
    internal static void CreateUnlockTimeProperty() {
      string ticks = Prirador.Licensing.Helpers.PersistedStorage.EncryptString(DateTime.Now.Ticks.ToString());
      string prefix = IsEnterprise() ? Prirador.Licensing.Helpers.Constants.EnterpriseUnlockTimePropertyName : GenerateLimitKey("Unlock");
      if (!IsEnterprise()) { 
        Prirador.Licensing.Helpers.PersistedStorage.CreateOrUpdateProperty(SPFarm.Local, prefix, ticks); 
      } else { 
        Prirador.Licensing.Helpers.PersistedStorage.CreateOrUpdateProperty(Server, prefix, ticks); 
      }
    }
		internal static void InitProductInfo(SecureLicenseContext context, System.Type type) {
			Type = type;
			if (string.IsNullOrEmpty(context.RequestInfo.ServerId)) { 
				Server = SPServer.Local;
			}
			else { 
				// Servers are matched by comparing their Id, as a string, with the requested
				// server id.
				foreach (SPServer srv in SPFarm.Local.Servers) { 
					if ( srv.Id.ToString() == context.RequestInfo.ServerId) { 
						Server = srv; 
					} 
				} 
			}
			if (Server == null) { 
				AddError("VLM: Target server not found, InitProductInfo", context, true); 
			} 
			OnlyOriginal = context.RequestInfo.OnlyOriginal; 
		}
    /// <summary>
    /// Writes a trace and appends a ValidationRecord before throwing if asked, so the record is
    /// kept even when the call throws.
    /// </summary>
    internal static void AddError(string message, SecureLicenseContext context, bool throwError) { 
      Prirador.Licensing.Helpers.PriradorTraceProvider.WriteLicensingTrace(message);
      context.ValidationRecords.Add(new ValidationRecord(message));
      if (throwError) { throw new SecureLicenseException(message); } 
    }
  }// LicenseHelper
}
