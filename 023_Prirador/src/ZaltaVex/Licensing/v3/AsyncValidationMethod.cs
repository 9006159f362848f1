#region Using

using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Policy;
using System.Windows.Forms;
#endregion

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// A method that can be called asynchronously to validate a license.
	/// </summary>
	internal delegate ValidationResult AsyncValidationMethod (SecureLicenseContext context, bool reportError, params object[] args);
}
