/*
 * A component contract that checks for a license by key and saves or loads its values through a
 * caller-supplied dictionary.
 */
using System.ComponentModel;

namespace ZaltaVex.Licensing.Artwork
{
	internal interface ILicenseHandler : IComponent
	{
		bool HasLicense(string key);
		void SaveValues(string key, LicenseValuesDictionary values);
		void LoadValues(string key, LicenseValuesDictionary values);
	}
}
