/*
 * A read-only view of one license. It holds the owner, product, signature, version and issue date,
 * plus state flags, a values dictionary and untyped extra data in a Hashtable.
 */
using System.Collections;

namespace ZaltaVex.Licensing.v3;

internal interface ILicenseInfo
{
	Hashtable ExtraData { get; }

	string ProductName { get; }

	SecureLicense License { get; }

	string Signature { get; }

	string Title { get; }

	LicenseValuesDictionary Values { get; }

	bool IsActive { get; }

	bool IsTrial { get; }

	string Description { get; }

	string OwnerName { get; }

	string Email { get; }

	System.Version Version { get; }

	string Publisher { get; }

	bool IsEnabled { get; }

	System.DateTime IssueDate { get; }
}
