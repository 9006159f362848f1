/*
 * Internal licensing types: flag and option enums, validation and event codes, a validator
 * delegate, and a license manager interface that is also a disposable component.
 */
using System;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
    [Flags]
    internal enum LicenseFlags
    {
        None = 0,
        Read = 1,
        Write = 2,
        Execute = 4,
        Admin = 8,
        Network = 32,
        /// <summary>
        /// 14 is Write | Execute | Admin (2 + 4 + 8). DefaultMask repeats the same value, so
        /// formatting 14 gives only one of the two names.
        /// </summary>
        StandardMask = 14,
        Premium = 256,
        DefaultMask = 14,
    }

    /// <summary>
    /// The values are powers of two, but there is no [Flags] attribute, so a combined value prints
    /// as a number when formatted.
    /// </summary>
    internal enum LicenseOptions
    {
        None = 0,
        Create = 1,
        Update = 2,
        Delete = 4,
        Export = 8,
        Import = 16,
        Print = 32,
        Share = 64,
        Archive = 128,
        Restore = 256,
    }

    /// <summary>
    /// These values are sequential, not bits: Refresh (3) equals Check | Verify numerically.
    /// </summary>
    internal enum ValidationFlags
    {
        None = 0,
        Check = 1,
        Verify = 2,
        Refresh = 3,
        Renew = 4,
        Expire = 5,
        Revoke = 6,
        Override = 524288,
    }

    internal enum ValidationStep
    {
        None = 0,
        Started = 1,
        Running = 2,
        Paused = 3,
        Finished = 4,
    }

    internal enum LicenseChecks
    {
        None = 0,
        Local = 2,
        Remote = 4,
        Cached = 8,
    }

    internal delegate ValidationResult LicenseValidator(LicenseContext context, bool reportError, object[] args);

    internal enum LicenseErrorCode
    {
        None = 0,
        InvalidKey = 48,
        InvalidSignature = 64,
        MissingFile = 65,
        Tampered = 80,
        NetworkError = 81,
        ServerError = 82,
        Unsupported = 96,
        Timeout = 16,
        Internal = 4096,
    }

    internal enum LicenseEventType
    {
        None = 0,
        Info = 1,
        Warning = 2,
        Error = 4,
        Fatal = 5,
        Debug = 16,
    }

    /// <summary>
    /// Implementers must also supply IComponent's Site property and Disposed event, along with
    /// Dispose.
    /// </summary>
    internal interface ILicenseManager : IComponent, IDisposable
    {
        bool IsLicensed(string key);
        void SaveLicense(string key, LicenseValuesDictionary values);
        void DeleteLicense(string key, LicenseValuesDictionary values);
    }

    internal enum LicenseStatus
    {
        None = 0,
        Active = 1,
        Inactive = 2,
        Pending = 3,
    }

    internal enum LicenseMode
    {
        None = 0,
        Valid = 1,
    }
}
