/*
 * Five levels numbered 1 to 5; no member is 0, so default(PermissionLevel) matches none.
 */
namespace Prirador.Sharepoint.Activities.Permissions
{
	internal enum PermissionLevel
	{
		Level1 = 1,
		Level2,
		Level3,
		Level4,
		Level5
	}
}
