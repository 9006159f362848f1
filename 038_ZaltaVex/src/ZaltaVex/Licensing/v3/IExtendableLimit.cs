/*
 * A limit that can be extended, by code or through a form. It joins the purchase URL of
 * IPurchaseLimit and the server list and retry count of IServerLimit with extension settings. It
 * adds methods to extend, validate and read codes.
 */
using System;
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3;

/// <summary>
/// Any implementer must also supply PurchaseUrl, Servers and ServerRetries from the two base
/// interfaces.
/// </summary>
internal interface IExtendableLimit : IPurchaseLimit, IServerLimit
{
	bool CanExtendByCode { get; }

	SecureLicense License { get; }

	bool CanExtend { get; set; }

	bool UseExtensionForm { get; set; }

	string CodeMask { get; set; }

	CodeAlgorithm CodeAlgorithm { get; set; }

	bool IsSubscription { get; set; }

	bool AutoExtend { get; set; }

	int ExtensionAmount { get; set; }

	int ExtendableValue { get; set; }

	int MaxExtendableValue { get; }

	int MinExtendableValue { get; }

	bool TryExtend(LicenseContext context, string code, int amount);

	bool Validate(LicenseContext context, string code);

	ValidationResult CheckCode(LicenseContext context, bool showForm);

	ExtensionForm CreateExtensionForm(LicenseContext context, bool showForm, EventHandler closed);

	/// <summary>
	/// EditorBrowsableState.Advanced hides LoadCodeValues from default IntelliSense member lists.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	void LoadCodeValues(LicenseValuesDictionary values, int amount);

	string GetCode(LicenseContext context);

	/// <summary>
	/// The three parts come back through out parameters, not a return value.
	/// </summary>
	void GetExtensionParts(LicenseContext context, out int first, out int second, out int third);

	int CountRemaining();
}
