/*
 * Declares enums, a license store interface and two delegate types. Nothing here holds state or
 * runs code, so implementers and callers supply all behavior.
 */
using System;
using System.ComponentModel;

namespace ZaltaVex.Licensing.Ui
{
	internal enum LicenseState
	{
		None,
		Value1,
		Value2,
		Value3,
		Value4
	}

	internal enum LicenseFlags
	{
		None,
		/// <summary>
		/// Values are the single bits 2, 4 and 8, and bit value 1 is unused.
		/// </summary>
		Value1 = 2,
		Value2 = 4,
		Value3 = 8
	}

	internal delegate ValidationResult ValidationHandler(ValidationContext context, bool reportError, object[] args);

	internal enum LicenseFeatures
	{
		None,
		Value1 = 48,
		Value2 = 64,
		/// <summary>
		/// 65 is 64 plus 1, so it shares Value2's bit rather than standing alone.
		/// </summary>
		Value3 = 65,
		Value4 = 80,
		Value5 = 81,
		Value6 = 82,
		Value7 = 96,
		Value8 = 16,
		Value9 = 4096
	}

	internal enum LicenseEdition
	{
		None,
		Value1 = 1,
		Value2 = 2,
		Value3 = 4,
		/// <summary>
		/// 5 combines the bits of Value3 (4) and Value1 (1).
		/// </summary>
		Value4 = 5,
		Value5 = 16
	}

	internal interface ILicenseStore : IComponent, IDisposable
	{
		bool IsLicenseValid(string name);

		void SaveLicense(string name, LicenseValuesDictionary values);

		void StoreLicense(string name, LicenseValuesDictionary values);
	}

	internal enum LicenseLevel
	{
		None,
		Value1,
		Value2,
		Value3
	}

	internal enum LicenseToggle
	{
		Off,
		On
	}

	internal delegate void LicenseChangedHandler(object sender, FieldChangedArgs e);
}
