// 004's licence snap-in (Prirador.LicenseManager) reads the status through ServiceProxy.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Prirador.LicenseManager")]

namespace Prirador.LicenseManager
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The product licence type's calls that ProductRegistrationPage makes, over ServiceProxy's services
    /// (the product's Prirador.Licensing.ProductManager by reflection).
    /// </summary>
    internal static class TypeExtensions
    {
        /// <summary>
        /// Each member forwards to the matching ServiceProxy call with the licence type as the
        /// first argument and returns its result unchanged, so anything ServiceProxy throws reaches
        /// the caller directly.
        /// </summary>
        internal static string GetVersion(this Type type) { return ServiceProxy.ServiceGetProductVersion(type); }
        /// <summary>
        /// The answer comes from ServiceIsSupportEnterprise and takes no serverID, so it is the
        /// same for every server.
        /// </summary>
        internal static bool IsLicenseRequired(this Type type) { return ServiceProxy.ServiceIsSupportEnterprise(type); }
        internal static int GetLicenseStatus(this Type type, string serverID) { return ServiceProxy.ServiceGetLicenseStatus(type, serverID); }
        internal static bool IsEnterpriseLicense(this Type type, string serverID) { return ServiceProxy.ServiceIsEnterpriseLicense(type, serverID); }
        /// <summary>
        /// The name is the activated original licence's name as ServiceProxy reports it for that
        /// server.
        /// </summary>
        internal static string GetFriendlyEnterpriseLicenseName(this Type type, string serverID) { return ServiceProxy.ServiceGetActivatedOriginalLicenseName(type, serverID); }
        /// <summary>
        /// Returns the service's time-limit value as is; no day arithmetic happens here.
        /// </summary>
        internal static int GetDaysLeftToExpire(this Type type, string serverID) { return ServiceProxy.ServiceGetLicenseTimeLimit(type, serverID); }
        /// <summary>
        /// The machine key comes back as an object and is not converted to text here.
        /// </summary>
        internal static object GetServerCode(this Type type, string serverID) { return ServiceProxy.ServiceGetMachineKey(type, serverID); }
        internal static Dictionary<string, string> GetRegisteredLicenseInfos(this Type type, string serverID) { return ServiceProxy.ServiceGetLicenceActivateInfo(type, serverID); }
        /// <summary>
        /// The prefixes are looked up by the type's Name; serverID is not passed on.
        /// </summary>
        internal static List<string> GetSerialNumberPrefix(this Type type, string serverID) { return ServiceProxy.ServiceGetLicensePrefixes(type, type.Name); }
        internal static object RegisterOnTheServer(this Type type, Dictionary<string, string> inputInfo, string serverID) { return ServiceProxy.ServiceRegister(type, inputInfo, serverID); }
        internal static object ActivateLicense(this Type type, string serverID) { return ServiceProxy.ServiceActivateOnline(type, serverID); }
        internal static object OfflineActivation(this Type type, string activateCode, string serverID) { return ServiceProxy.ServiceActivateByCode(type, activateCode, serverID); }
        /// <summary>
        /// Returns nothing, so the caller learns the outcome only from what ServiceProxy throws or
        /// from later status reads.
        /// </summary>
        internal static void DeactivateServer(this Type type, string serverID) { ServiceProxy.ServiceDeactivateOriginal(type, serverID); }
    }
}
