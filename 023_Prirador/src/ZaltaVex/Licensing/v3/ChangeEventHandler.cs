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
	/// Represents a method called when a property of the <see cref="GeneratorElementAttribute"/>
	/// object is changed.
	/// </summary>
	internal delegate void ChangeEventHandler (object sender, ChangeEventArgs e);
}
