/*
 * Read-only license details: key, name, description, publisher, product code, version and edition,
 * the values dictionary and attributes, plus active, trial, perpetual and expiry state.
 */
using System;
using System.Collections;

namespace ZaltaVex.Licensing.v3
{
	internal interface ILicenseInfo
	{
		Hashtable Attributes { get; }

		string Key { get; }

		SecureLicense License { get; }

		string Name { get; }

		string Description { get; }

		LicenseValuesDictionary Values { get; }

		bool IsActive { get; }

		bool IsTrial { get; }

		string Publisher { get; }

		string ProductCode { get; }

		string Version { get; }

		System.Version ReleaseVersion { get; }

		string Edition { get; }

		bool IsPerpetual { get; }

		DateTime ExpiryDate { get; }
	}
}
