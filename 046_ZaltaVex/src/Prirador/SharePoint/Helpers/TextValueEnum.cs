/*
 * Chooses between Text and Value; Text is zero and the default.
 */
namespace Prirador.SharePoint.Helpers
{
	internal enum TextValueEnum
	{
		Text,
		Value
	}
}
