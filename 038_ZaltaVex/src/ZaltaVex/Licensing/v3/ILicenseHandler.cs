using System;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3;

/// <summary>
/// A disposable component that checks, stores and restores license values under a string key.
/// </summary>
internal interface ILicenseHandler : IDisposable, IComponent
{
	bool IsLicensed(string key);

	void Store(string key, LicenseValuesDictionary values);

	void Restore(string key, LicenseValuesDictionary values);
}
