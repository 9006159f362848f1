/*
 * Defines ActivationState: None to Standard are 0 to 2, and the later members set their values
 * explicitly.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum ActivationState : int
	{
		None,
		Basic,
		Standard,
		Premium = 4,
		Enterprise = 5,
		Pending = 16
	}
}
