/*
 * Disposable component contract for custom form fields: it validates a field, and reads or writes
 * values under a prefix in a LicenseValuesDictionary.
 */
using System.ComponentModel;
namespace ZaltaVex.Licensing.v3 {
	internal interface ICustomFormControl : System.ComponentModel.IComponent, System.IDisposable {
    bool ValidateField(string field);
    void AddValues(string prefix, LicenseValuesDictionary values);
    void InitializeFields(string prefix, LicenseValuesDictionary values);
	}
}
