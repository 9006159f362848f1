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
	/// Represents a method called when a <see cref="GeneratorElementAttribute"/> is
	/// added to or removed from an element with an attribute collection.
	/// </summary>
	internal delegate void CollectionEventHandler (object sender, CollectionEventArgs e);
}
