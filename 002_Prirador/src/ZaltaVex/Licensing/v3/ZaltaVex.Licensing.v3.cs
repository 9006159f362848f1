/*
 * Declares the version 3 licensing types: int enums for failure reasons, request flags, check
 * results and sources, a handler interface that loads and saves values under a string key, and
 * delegates for license change and error events.
 */
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
    internal enum LicenseFailureReason : int
    {
        Unknown = 0,
        Expired = 48,
        InvalidKey = 64,
        InvalidSignature = 65,
        MachineMismatch = 80,
        UserMismatch = 81,
        DomainMismatch = 82,
        LimitExceeded = 96,
        /// <summary>
        /// Declared last, but it has the lowest nonzero value, 16.
        /// </summary>
        NotFound = 16,
        Other = 4096,
    }

    internal enum RequestFlags : int
    {
        Default = 0,
        Interactive = 1,
        Quiet = 2,
        Remote = 4,
        /// <summary>
        /// Equals Interactive | Remote, because 1 | 4 is 5.
        /// </summary>
        InteractiveRemote = 5,
        Deferred = 16,
    }

    /// <summary>
    /// Implementers must also implement IComponent and IDisposable.
    /// </summary>
    internal interface ILicenseHandler : IComponent, System.IDisposable
    {
        bool CanHandle(string key);
        void Load(string key, LicenseValuesDictionary values);
        void Save(string key, LicenseValuesDictionary values);
    }

    internal enum LicenseCheckResult : int
    {
        None = 0,
        Valid = 1,
        Invalid = 2,
        Cancelled = 3,
    }

    internal enum LicenseSource : int
    {
        Internal = 0,
        External = 1,
    }

    internal delegate void LicenseChangedHandler(object sender, LicenseChangedEventArgs e);

    internal delegate void LicenseErrorHandler(object sender, LicenseErrorEventArgs e);
}
