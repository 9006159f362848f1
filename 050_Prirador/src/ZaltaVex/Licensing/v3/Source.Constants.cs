/*
 * Declares an internal three-value enum and a validation delegate taking a context, an
 * error-report flag and arguments.
 */
namespace ZaltaVex.Licensing.v3
{
	using System.Security.Policy;
	using System.ComponentModel.Design;
	using System.Runtime.CompilerServices;
	
		internal enum AdminRunRequirement { No = 0, ApplicationsAndServices = 1, All = 2 }
	
		internal delegate ValidationResult AsyncValidationMethod(SecureLicenseContext context, bool reportError, params object[] args);
}
