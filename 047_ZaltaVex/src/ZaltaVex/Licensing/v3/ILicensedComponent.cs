/*
 * A disposable component that can check, load and store license values by key.
 */
using System;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
	internal interface ILicensedComponent : IComponent, IDisposable
	{
		bool HasLicense(string key);

		void LoadLicense(string key, LicenseValuesDictionary values);

		void StoreLicense(string key, LicenseValuesDictionary values);
	}
}
