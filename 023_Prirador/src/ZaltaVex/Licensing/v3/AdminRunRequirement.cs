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
	/// Indicates whether a generator requires admin 
	/// rights to run.
	/// </summary>
	internal enum AdminRunRequirement
	{
		/// <summary>
		/// Means the generator does not require admin rights.
		/// </summary>
		No,

		/// <summary>
		/// Means the generate requires admin rights to run 
		/// for applications and services, but not for desktop applications.
		/// </summary>
		ApplicationsAndServices,

		/// <summary>
		/// Means the generator requires admin rights to run in any case.
		/// </summary>
		All
	}
}
