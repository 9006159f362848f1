/*
 * Declares internal licensing types: license flags, error codes, statuses, update and activation
 * states, a validation callback, and a contract for storing license values.
 */
using System;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Each named value is a distinct power of two, so values can be combined with a bitwise OR.
    /// </summary>
    internal enum LicenseFlags
    {
        None = 0,
        Primary = 2,
        Secondary = 4,
        Extended = 8,
    }

    /// <summary>
    /// The callback receives a context, a switch for whether to report errors, and extra arguments,
    /// and it returns a validation result.
    /// </summary>
    internal delegate ValidationResult ValidationHandler(
        ValidationContext context,
        bool reportError,
        object[] args);

    /// <summary>
    /// The codes are not sequential: Missing is 16 although it is declared after Tampered, and
    /// Valid is the only zero.
    /// </summary>
    internal enum ErrorCode
    {
        Valid = 0,
        Malformed = 48,
        Expired = 64,
        NotYetValid = 65,
        WrongProduct = 80,
        WrongVersion = 81,
        Revoked = 82,
        Tampered = 96,
        Missing = 16,
        ServerError = 4096,
    }

    /// <summary>
    /// The status values skip 3 and jump to 16 for NotFound.
    /// </summary>
    internal enum LicenseStatus
    {
        Unknown = 0,
        Active = 1,
        Suspended = 2,
        Cancelled = 4,
        Invalidated = 5,
        NotFound = 16,
    }

    /// <summary>
    /// A store is both a component and disposable, so implementers must support both lifetimes.
    /// </summary>
    internal interface ILicenseStore : IComponent, IDisposable
    {
        bool IsLicenseValid(
            string licenseId);
        void SaveLicense(
            string licenseId,
            LicenseValuesDictionary values);
        /// <summary>
        /// LoadLicense returns void, so any loaded data must come back through the dictionary
        /// argument.
        /// </summary>
        void LoadLicense(
            string licenseId,
            LicenseValuesDictionary values);
    }

    internal enum UpdateState
    {
        Idle = 0,
        Checking = 1,
        Downloading = 2,
        Failed = 3,
    }

    internal enum ActivationMode
    {
        Offline = 0,
        Online = 1,
    }
}
