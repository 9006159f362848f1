/*
 * Upgrade tiers numbered in order, from None at 0 through Enterprise at 3.
 */
namespace ZaltaVex.Licensing.v3

{
	internal enum UpgradeType
	{
		None = 0,
		Basic = 1,
		Professional = 2,
		Enterprise = 3
	}
}
