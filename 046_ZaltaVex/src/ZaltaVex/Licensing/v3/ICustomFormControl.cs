/*
 * Form component contract: ValidateField checks one named field, while AddValues and
 * InitializeFields both take a key prefix and a LicenseValuesDictionary.
 */
using System.ComponentModel;

namespace ZaltaVex.Licensing.v3
{
	internal interface ICustomFormControl : IComponent
	{
		bool ValidateField(string field);
		
		void AddValues(string prefix, LicenseValuesDictionary values);

		void InitializeFields(string prefix, LicenseValuesDictionary values); 
	}
}
