/*
 * Defines a two-value mode, evaluation or licensed, visible only within this assembly.
 */
namespace ZaltaVex.Licensing.Artwork
{
	internal enum LicenseMode
	{
		/// <summary>
		/// As the first member it is zero, so an unset LicenseMode reads as Evaluation.
		/// </summary>
		Evaluation,
		Licensed
	}
}
