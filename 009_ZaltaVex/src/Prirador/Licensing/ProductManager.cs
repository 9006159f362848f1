/*
 * Wraps the ZaltaVex v3 license validator for the servers of a SharePoint farm. Each public
 * operation checks its arguments and builds a LicenseRequestInfo with FRL set and the server id in
 * TSID, adding a mode flag where needed (Pending, Offline code, Online or AllowUnlock). It then
 * calls LicenseValidator.Validate and reduces the result to an integer, a day count, a boolean or
 * a string dictionary. Licenses that are still encrypted are opened by PostProcessing before their
 * fields are read. When no validated license exists, deactivation removes the license property
 * stored on the SPServer, and the stored license details are read back from that same property.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ZaltaVex.Licensing.v3;
using Microsoft.SharePoint.Administration;
using Prirador.Licensing.Helpers;

namespace Prirador.Licensing
{
public static class ProductManager
{
  /// <summary>
  /// These key names match the literals that Register reads and GetLicenceActivateInfo writes, such
  /// as "sn" for the serial number and "mc" for the machine key.
  /// </summary>
  private const string eLicenseKeys = "sn";
  private const string PublicMachineKeyFieldName = "mc";
  private const string NameField = "name";
  private const string OrganizationField = "organization";
  private const string EmailField = "email";
  private const string PrefixField = "prefix";

  /// <summary>
  /// Builds a license file from the machine key string and opens each license with the context for
  /// typeName. It returns the registration fields of the first license that has a serial number, in
  /// the fixed order name, organization, serial number, email, prefix, which GetLicenceActivateInfo
  /// reads by position. It returns null when no license has a serial number.
  /// </summary>
  private static List<string> GetLicenceActivateInfoInternal(string MachineKey, string typeName)
  {
    LicenseContext2 type = GetLicenseActivatorType(typeName);
    LicenseFile licenseFile = new LicenseFile();
    licenseFile.CreateFromMachineKey(MachineKey);
    foreach (SecureLicense license in (IEnumerable) licenseFile.Licenses)
    {
      SecureLicense data = license;
      // Decryption runs first, so the serial number check below sees the license after
      // PostProcessing has had its chance to open it.
      PostProcessing((object) data, type);
      if (!string.IsNullOrEmpty(data.SerialNumber))
        return new List<string>()
        {
          data.RegistrationInfo["name"],
          data.RegistrationInfo["organization"],
          data.SerialNumber,
          data.RegistrationInfo["email"],
          data.SerialNumberInfo.Prefix
        };
    }
    return (List<string>) null;
  }
  
  /// <summary>
  /// Picks the type in this assembly whose simple Name equals typeName and wraps it in a new
  /// LicenseContext2 with an empty request and a stack trace that skips this frame. SingleOrDefault
  /// throws if two types share the name, and an unknown name leaves a null type inside the context.
  /// </summary>
  private static LicenseContext2 GetLicenseActivatorType(string typeName)
  {
    Type type = ((IEnumerable<Type>) Assembly.GetExecutingAssembly().GetTypes()).SingleOrDefault<Type>((Func<Type, bool>) (x => x.Name == typeName));
    return new LicenseContext2((LicenseContext) null, type, (object) null, new LicenseRequestInfo(), new StackTrace(1, false));
  }

  /// <summary>
  /// Does nothing unless the object is a SecureLicense, the context's PP is set,
  /// Guard.IsCallingAssembly passes and the license is still encrypted. Otherwise PP becomes the
  /// Rijndael key that decrypts the context's CryptoStream bytes, and the result is handed to
  /// LicenseCallback.
  /// </summary>
  private static void PostProcessing(object license, LicenseContext2 activator)
  {
    if (!(license is SecureLicense secureLicense) || activator.PP == null || (!Guard.IsCallingAssembly() || !secureLicense.IsStillEncrypted))
      return;
    byte[] key = (byte[]) null;
    try
    {
      using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
      {
        rijndaelManaged.Key = activator.PP;
        rijndaelManaged.IV = new byte[16];
        key = rijndaelManaged.CreateDecryptor().TransformFinalBlock(activator.CryptoStream, 0, activator.CryptoStream.Length);
      }
      secureLicense.LicenseCallback(key);
    }
    finally
    {
      // Clearing in finally wipes the decrypted bytes whether LicenseCallback succeeds or throws;
      // key stays null if decryption itself throws, hence the check.
      if (key != null)
        Array.Clear((Array) key, 0, key.Length);
    }
  }
  
  /// <summary>
  /// Plain validation with FRL and TSID only. Deactivate calls it and swallows any exception it
  /// throws.
  /// </summary>
  private static object Validate(Type activatorType, string serverId)
  {
    if (activatorType == (Type) null)
      throw new ArgumentNullException(nameof (activatorType));
    if (string.IsNullOrEmpty(serverId))
      throw new ArgumentNullException("serverID");
    LicenseRequestInfo configurationInfo = new LicenseRequestInfo();
    configurationInfo.FRL = true;
    configurationInfo.TSID = serverId;

    return LicenseValidator.Validate(null, activatorType, configurationInfo);
  }

  /// <summary>
  /// Same request as Validate plus AllowUnlock, for callers that must also see a license that is
  /// unlocked but not activated.
  /// </summary>
  private static object ValidateAllowingUnlock(Type activatorType, string serverID)
  {
    if (activatorType == (Type) null)
      throw new ArgumentNullException(nameof (activatorType));
    if (string.IsNullOrEmpty(serverID))
      throw new ArgumentNullException(nameof (serverID));
    LicenseRequestInfo configurationInfo = new LicenseRequestInfo();
    configurationInfo.AllowUnlock = true;
    configurationInfo.FRL = true;
    configurationInfo.TSID = serverID;

    return LicenseValidator.Validate(null, activatorType, configurationInfo);
  }

  /// <summary>
  /// Reads the license text stored as a persisted property on the server. The property name is the
  /// versioned assembly name, or the fixed enterprise name when LicenseState.HasLicense() is true.
  /// A missing property throws.
  /// </summary>
  private static string MachineKeyFromServer(SPServer SPServer)
  {
    string str2 = LicenseState.GetVersionedAssemblyName();
    if (LicenseState.HasLicense())
      str2 = "PriradorSoftwareEnterpriseLicense";
    if (PersistedStorage.IsPropertyExist(SPServer, str2))
      return ((SPPersistedObject) SPServer).Properties[(object) str2].ToString();
    throw new Exception("In target server license not exist");
  }

  /// <summary>
  /// Compares each farm server's Id in Guid.ToString() form (lowercase, hyphenated, no braces) with
  /// serverID as exact text. A braced or uppercase id therefore finds no server, and the method
  /// throws.
  /// </summary>
  private static SPServer GetValidationServer(string serverID)
  {
    SPServer localServer = (SPServer) null;
    foreach (SPServer server in (SPPersistedObjectCollection<SPServer>) SPFarm.Local.Servers)
    {
      Guid id = ((SPPersistedObject) server).Id;
      if (id.ToString() == serverID)
        localServer = server;
    }
    if ((SPPersistedObject) localServer == (SPPersistedObject) null)
      throw new Exception("Target server not found");
    return localServer;
  }

  /// <summary>
  /// Fallback for when no validated license is available: it removes the stored license property
  /// from the target server. The property name mirrors MachineKeyFromServer, but here the choice
  /// depends on whether the activator type is named ELicense, not on LicenseState.HasLicense().
  /// </summary>
  private static void DeactivateOriginalElicense(string serverID, Type activatorType)
  {
    if (activatorType == (Type) null)
      throw new ArgumentNullException(nameof (activatorType));
    if (string.IsNullOrEmpty(serverID))
      throw new ArgumentNullException(nameof (serverID));
    string licenseFieldName = string.Empty;
    if (activatorType.Name.Equals("ELicense"))
        licenseFieldName = "PriradorSoftwareEnterpriseLicense";
    else
        licenseFieldName = LicenseState.GetVersionedAssemblyName();

    PersistedStorage.RemoveProperty(GetValidationServer(serverID), licenseFieldName);
  }

  /// <summary>
  /// Joins the messages of the validation records and their direct sub-records with no separator,
  /// skipping any message already contained in the text so far. Example: records "Expired." and
  /// "Expired." with sub-record "No key." give "Expired.No key.". A message that is a substring of
  /// earlier text is dropped too.
  /// </summary>
  private static Exception ProcessFinalException(NoLicenseException nlex)
  {
    StringBuilder sb = new StringBuilder();

    foreach (ValidationRecord validationRecord in (IEnumerable) nlex.ValidationRecords)
    {
      if (!sb.ToString().Contains(validationRecord.Message))
        sb.Append(validationRecord.Message);
      foreach (ValidationRecord subRecord in (IEnumerable) validationRecord.SubRecords)
      {
        if (!sb.ToString().Contains(subRecord.Message))
          sb.Append(subRecord.Message);
      }
    }
    return (Exception) new Exception(sb.ToString());
  }

  /// <summary>
  /// Traces the full exception text. A NoLicenseException is replaced by the merged-message
  /// exception; any other exception is returned as is, and callers throw whatever comes back.
  /// </summary>
  private static Exception ProcessValidationException(Exception ex)
  {
    string error = ex.ToString();
    PriradorTraceProvider.WriteTrace2(error);

    if (!(ex is NoLicenseException nlex))
      return ex;
    return ProcessFinalException(nlex);
  }

  /// <summary>
  /// Maps the validation outcome to an integer: 0 when validation throws or returns null, 2 when
  /// still encrypted, 1 for a trial, 3 when unlocked but not activated, 4 when unlocked and
  /// activated, and 2 for anything else. The checks run in that order, so an encrypted trial
  /// license reports 2, not 1.
  /// </summary>
  public static int GetLicenseStatus(Type activatorType, string serverID)
  {
    if (activatorType == (Type) null)
      throw new ArgumentNullException(nameof (activatorType));
    if (string.IsNullOrEmpty(serverID))
      throw new ArgumentNullException(nameof (serverID));
    LicenseRequestInfo configurationInfo = new LicenseRequestInfo();
    configurationInfo.FRL = true;
    configurationInfo.TSID = serverID;

    SecureLicense secureLicense;
    try
    {
        secureLicense = LicenseValidator.Validate(null, activatorType, configurationInfo);
    }
    catch (Exception ex)
    {
      PriradorTraceProvider.WriteTrace2(ex.Message);
      return 0;
    }
    if (secureLicense == null)
      return 0;
    if (secureLicense.IsStillEncrypted)
      return 2;
    if (secureLicense.IsTrial)
      return 1;
    if (secureLicense.IsUnlocked) {
      if(secureLicense.IsActivated)
        return 4;
      else
        return 3;      
    }
    return 2;
  }

  /// <summary>
  /// Returns the activation's MaxInactivity in whole days, truncated by the int cast (29.9 days
  /// gives 29). It returns -1 when validation throws, returns null, or the license has no
  /// activation. Validation errors are only traced.
  /// </summary>
  public static int GetLicenseTimeLimit(Type activatorType, string serverID)
  {
    if (activatorType == (Type) null)
      throw new ArgumentNullException(nameof (activatorType));
    if (string.IsNullOrEmpty(serverID))
      throw new ArgumentNullException(nameof (serverID));
    int num = -1;
    LicenseRequestInfo configurationInfo = new LicenseRequestInfo();
    configurationInfo.FRL = true;
    configurationInfo.TSID = serverID;

    SecureLicense secureLicense = (SecureLicense) null;
    try
    {
        secureLicense = LicenseValidator.Validate(null, activatorType, configurationInfo);
    }
    catch (Exception ex)
    {
      PriradorTraceProvider.WriteTrace2(ex.Message);
    }
    if (secureLicense == null)
      return num;
    var activation = secureLicense.GetActivation();
    if (activation == null)
      return num;
    TimeSpan maxInactivity = activation.MaxInactivity;

    return (int) maxInactivity.TotalDays;
  }

  public static void Deactivate(Type activatorType, string serverID)
  {
    if (activatorType == (Type) null)
      throw new ArgumentNullException(nameof (activatorType));
    if (string.IsNullOrEmpty(serverID))
      throw new ArgumentNullException(nameof (serverID));

    // Any validation exception leaves license null, which sends control to the property-removal
    // branch instead of the validator's Deactivate.
    SecureLicense license = (SecureLicense) null;
    try
    {
        license = (SecureLicense) Validate(activatorType, serverID);
    }
    catch
    {
    }
    if (license != null)
    {
      try
      {
        LicenseValidator.Deactivate(license, null, activatorType, null);
      }
      catch (Exception ex)
      {
        PriradorTraceProvider.WriteTrace2("VLM: Deactivate failed " + ex.ToString());
      }
      // This still runs after a failed Deactivate, because that exception is caught and only
      // traced above.
      license.LicenseFile.IsMachineSpecific(false, true);
    }
    else
      DeactivateOriginalElicense(serverID, activatorType);
  }

  /// <summary>
  /// Sends a pending registration. The inputInfo keys name, organization, sn and email are copied
  /// when present, and sn is stored under serialNumber. Returns true when the validator returns a
  /// license and false on null; failures are traced and rethrown in processed form.
  /// </summary>
  public static bool Register(Type activatorType, Dictionary<string, string> inputInfo, string serverID)
  {
    if (activatorType == (Type) null)
      throw new ArgumentNullException(nameof (activatorType));
    if (inputInfo == null)
      throw new ArgumentNullException(nameof (inputInfo));
    if (string.IsNullOrEmpty(serverID))
      throw new ArgumentNullException(nameof (serverID));


    LicenseRequestInfo configurationInfo = new LicenseRequestInfo();
    configurationInfo.TSID = serverID;
    configurationInfo.Pending = true;
    configurationInfo.FRL = true;

    if (inputInfo.ContainsKey("name"))
      configurationInfo.RegistrationInfo["name"] = inputInfo["name"];
    if (inputInfo.ContainsKey("organization"))
      configurationInfo.RegistrationInfo["organization"] = inputInfo["organization"];
    if (inputInfo.ContainsKey("sn"))
      configurationInfo.RegistrationInfo["serialNumber"] = inputInfo["sn"];
    if (inputInfo.ContainsKey("email"))
      configurationInfo.RegistrationInfo["email"] = inputInfo["email"];

    try
    {
      return LicenseValidator.Validate(null, activatorType, configurationInfo) != null;
    }
    catch (Exception ex)
    {
      throw ProcessValidationException(ex);
    }
  }

  /// <summary>
  /// Offline activation passes the code as the request's Offline value. A null or trial result
  /// throws "Activation failed", which the catch below also routes through
  /// ProcessValidationException, so it is traced before it reaches the caller.
  /// </summary>
  public static bool ActivateByCode(Type activatorType, string activateCode, string serverID)
  {
    if (activatorType == (Type) null)
      throw new ArgumentNullException(nameof (activatorType));
    if (string.IsNullOrEmpty(activateCode))
      throw new ArgumentNullException(nameof (activateCode));
    if (string.IsNullOrEmpty(serverID))
      throw new ArgumentNullException(nameof (serverID));
    LicenseRequestInfo configurationInfo = new LicenseRequestInfo();
    configurationInfo.TSID = serverID;
    configurationInfo.Offline = activateCode;
    configurationInfo.FRL = true;

    try
    {
      SecureLicense secureLicense = LicenseValidator.Validate(null, activatorType, configurationInfo);

        if (secureLicense != null && !secureLicense.IsTrial)
          return true;
        throw new Exception("Activation failed");
    }
    catch (Exception ex)
    {
      throw ProcessValidationException(ex);
    }
  }

  /// <summary>
  /// Builds the caller-facing dictionary from the license stored on the server. The first five
  /// values come by position from GetLicenceActivateInfoInternal, and mc holds the server's current
  /// machine fingerprint. It throws when the server or its stored license property is missing.
  /// </summary>
  public static Dictionary<string, string> GetLicenceActivateInfo(string serverID, string typeName)
  {
    Dictionary<string, string> licenceActivateInfo = new Dictionary<string, string>();
    // Despite its name, this variable holds the SPServer itself; it is used both to read the
    // stored property and to compute the fingerprint.
    SPServer machineKeyFromServer = GetValidationServer(serverID);
    List<string> activateInfoInternal = GetLicenceActivateInfoInternal(MachineKeyFromServer(machineKeyFromServer), typeName);

    licenceActivateInfo.Add("name", activateInfoInternal[0]);
    licenceActivateInfo.Add("organization", activateInfoInternal[1]);
    licenceActivateInfo.Add("sn", activateInfoInternal[2]);
    licenceActivateInfo.Add("email", activateInfoInternal[3]);
    licenceActivateInfo.Add("prefix", activateInfoInternal[4]);
    licenceActivateInfo.Add("mc", new MachineFingerprint(machineKeyFromServer).Key);
    return licenceActivateInfo;
  }

  /// <summary>
  /// Fingerprint key of the farm server whose Id matches serverID; it throws when none matches.
  /// </summary>
  public static string GetMachineKey(string serverID) => new MachineFingerprint(GetValidationServer(serverID)).Key;

  /// <summary>
  /// Same as ActivateByCode except that the request sets Online instead of carrying an Offline
  /// code.
  /// </summary>
  public static bool ActivateOnline(Type activatorType, string serverID)
  {
    if (activatorType == (Type) null)
      throw new ArgumentNullException(nameof (activatorType));
    if (string.IsNullOrEmpty(serverID))
      throw new ArgumentNullException(nameof (serverID));
    LicenseRequestInfo configurationInfo = new LicenseRequestInfo();
    configurationInfo.TSID = serverID;
    configurationInfo.Online = true;
    configurationInfo.FRL = true;

    try
    {
      SecureLicense secureLicense = LicenseValidator.Validate(null, activatorType, configurationInfo);

        if (secureLicense != null && !secureLicense.IsTrial)
          return true;
        throw new Exception("Activation failed");
    }
    catch (Exception ex)
    {
      throw ProcessValidationException(ex);
    }
  }

  /// <summary>
  /// Loads the license file for the named type and opens each license with that type's context. It
  /// collects the serial-number prefix of every license with CanUnlockBySerial, keeping duplicates.
  /// </summary>
  public static List<string> GetLicensePrefixes(string typeName)
  {
    LicenseContext2 activatorContext = GetLicenseActivatorType(typeName);
    Type type = ((IEnumerable<Type>) Assembly.GetExecutingAssembly().GetTypes()).SingleOrDefault<Type>((Func<Type, bool>) (x => x.Name == typeName));
    // GetLicenseActivatorType above accepts a missing type, but this lookup throws when no type
    // has the name.
    if (type == (Type) null)
      throw new NullReferenceException("GetLicensePrefixes: type null");
    LicenseFile licenseFiles = LicenseValidator.LoadLicenseFile(type);
    List<string> licensePrefixes = new List<string>();

    foreach (SecureLicense license in (IEnumerable) licenseFiles.Licenses)
    {
      LicenseContext2 activator = activatorContext;
      PostProcessing((object) license, activator);
      if (license.CanUnlockBySerial)
        licensePrefixes.Add(license.SerialNumberInfo.Prefix);      
    }
    return licensePrefixes;
  }

  /// <summary>
  /// Returns the file version resource of the executing assembly's file, which can differ from its
  /// assembly version.
  /// </summary>
  public static string GetProductVersion() => FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

  public static bool IsSupportEnterprise() => true;

  /// <summary>
  /// Both arguments are ignored; only LicenseState.HasLicense() decides.
  /// </summary>
  public static bool IsEnterpriseLicense(Type activatorType, string serverID) => LicenseState.HasLicense();

  /// <summary>
  /// Validates with AllowUnlock and returns the license's Type when it is activated or unlocked.
  /// Otherwise, including a null result, it returns an empty string. Validation exceptions are not
  /// caught here.
  /// </summary>
  public static string GetActivatedOriginalLicenseName(Type activatorType, string serverID)
  {
    SecureLicense secureLicense = ValidateAllowingUnlock(activatorType, serverID) as SecureLicense;
    if (secureLicense != null)
    {
      if (secureLicense.IsActivated)
        return secureLicense.Type;
      if (secureLicense.IsUnlocked)
        return secureLicense.Type;
    }

    return string.Empty;
  }

  /// <summary>
  /// Same flow as Deactivate, but it validates with AllowUnlock and lets validation exceptions
  /// reach the caller instead of falling back to property removal.
  /// </summary>
  public static void DeactivateOriginal(Type activatorType, string serverID)
  {
    if (activatorType == (Type) null)
      throw new ArgumentNullException(nameof (activatorType));
    if (string.IsNullOrEmpty(serverID))
      throw new ArgumentNullException(nameof (serverID));
    SecureLicense license = (SecureLicense) ValidateAllowingUnlock(activatorType, serverID);

    if (license != null)
    {
      try
      {
        LicenseValidator.Deactivate(license, null, activatorType, null);
      }
      catch (Exception ex)
      {
        PriradorTraceProvider.WriteTrace2("VLM: DeactivateOriginal failed " + ex.ToString());
      }
      license.LicenseFile.IsMachineSpecific(false, true);
    }
    else
      DeactivateOriginalElicense(serverID, activatorType);
  }

  /// <summary>
  /// Case-insensitive prefix test, so "sent-42" and "DENT-7" both return true.
  /// </summary>
  private static bool IsFloatingLicense(string hash) => hash.StartsWith("SENT-", StringComparison.InvariantCultureIgnoreCase) || hash.StartsWith("DENT-", StringComparison.InvariantCultureIgnoreCase);

  /// <summary>
  /// Adds ". " to the status name, and any value without a case falls back to "Invalid". For
  /// example, Locked gives "Locked. ".
  /// </summary>
  public static string GetLicStatusText(LicenseStatusType licType)
  {
    string str = "Invalid";
    switch (licType)
    {
      case LicenseStatusType.Activated:
        str = "Activated";
        break;
      case LicenseStatusType.Error:
        str = "Error";
        break;
      case LicenseStatusType.Locked:
        str = "Locked";
        break;
      case LicenseStatusType.Trial:
        str = "Trial";
        break;
      case LicenseStatusType.Unlocked:
        str = "Unlocked";
        break;
    }
    return str + ". ";
  }
}
}
