/*
 * Declares shared contracts with no implementation: a read-only view of license details, event and
 * validation delegate signatures, a Uri-based resource loader, a builder of notification settings
 * from a board config, a cache accessor and a reset hook.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ZaltaVex.Licensing.v3;
using Prirador.KanbanTaskManager.Configuration.v3;

internal interface ILicenseInfo
{
    Hashtable Values { get; }

    string ProductName { get; }

    SecureLicense License { get; }

    string LicenseKey { get; }

    string LicenseOwner { get; }

    LicenseValuesDictionary LicenseValues { get; }

    bool IsValid { get; }

    bool IsTrial { get; }

    string ProductVersion { get; }

    string ProductEdition { get; }

    string LicenseType { get; }

    Version MinimumVersion { get; }

    string ActivationCode { get; }

    bool IsExpired { get; }

    DateTime ExpiryDate { get; }
}

internal delegate void ValidationHandler(object sender, ValidationEventArgs e);

internal delegate void LicenseChangedHandler(object sender, LicenseChangedEventArgs e);

internal delegate void LicenseErrorHandler(object sender, LicenseErrorEventArgs e);

/// <summary>
/// Unlike the event delegates above, LicenseValidator returns a ValidationResult, and it takes a
/// silent flag plus an open object[] of extra arguments.
/// </summary>
internal delegate ValidationResult LicenseValidator(LicenseContext context, bool silent, object[] args);

internal delegate void StatusHandler(object sender, StatusEventArgs e);

internal delegate void ProgressHandler(object sender, ProgressEventArgs e);

internal interface IResourceLoader
{
    bool Navigate { get; }

    string BaseAddress { get; }

    bool Exists(Uri uri);

    Stream OpenStream(Uri uri);
}

internal interface INotificationProvider
{
    IEnumerable<IBoardSettings> BuildNotifications(string listName, BoardConfig config);
}

internal interface ICacheProvider
{
    /// <summary>
    /// T is limited to reference types, and the value is supplied through getItemCallback rather
    /// than computed by the caller before the call.
    /// </summary>
    T GetOrSet<T>(string cacheKey, Func<T> getItemCallback) where T : class;
}

internal interface IResettable
{
    void Reset();
}
