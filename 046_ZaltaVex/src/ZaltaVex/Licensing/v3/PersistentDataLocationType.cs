/*
 * SharedOrUser, 0x3, is the bitwise union of User 0x1 and Shared 0x2.
 */
using System.Security.AccessControl;

namespace ZaltaVex.Licensing.v3
{
	internal enum PersistentDataLocationType
	{
		NotSet = 0x0,
		User = 0x1,
		Shared = 0x2,
		SharedOrUser = 0x3
	}
}
