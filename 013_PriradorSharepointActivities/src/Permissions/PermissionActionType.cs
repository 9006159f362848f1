/*
 * Kinds of permission change, numbered one to five, so zero names none.
 */
namespace Prirador.Sharepoint.Activities.Permissions
{
    enum PermissionActionType
    {
		Grant = 1,
		GrantWithoutOverride = 2,
		Revoke = 3,
		Reset = 4,
		RemoveAll = 5
    }
}
