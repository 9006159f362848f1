/*
 * Three modes; FirstValue is 0, the default.
 */
namespace Prirador.Sharepoint.Activities.Utils
{
	public enum FieldVersionMode
	{
		FirstValue,
		PreviousValue,
		LastDifferent
	}
}
