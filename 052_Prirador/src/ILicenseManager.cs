/*
 * Disposable component contract with a per-key license check and operations that save or update a
 * key's license value dictionary.
 */
using System;
using System.ComponentModel;
using ZaltaVex.Licensing.v3;

internal interface ILicenseManager : IDisposable, IComponent
{
    bool HasLicense(string key);

    void SaveValues(string key, LicenseValuesDictionary values);

    void UpdateValues(string key, LicenseValuesDictionary values);
}
