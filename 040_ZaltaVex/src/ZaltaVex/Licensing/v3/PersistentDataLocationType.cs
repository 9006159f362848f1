/*
 * Where persistent data is kept: per user, shared, or either shared or per user.
 */
using System.Diagnostics.CodeAnalysis;
namespace ZaltaVex.Licensing.v3 {
	[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "int")]
	internal enum PersistentDataLocationType{ 
    NotSet, 
    User, 
    Shared, 
    SharedOrUser, 
	}
}
