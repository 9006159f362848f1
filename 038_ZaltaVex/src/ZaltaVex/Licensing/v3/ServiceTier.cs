/*
 * Four service tiers, from Basic (0) up to Premium (3).
 */
namespace ZaltaVex.Licensing.v3;

internal enum ServiceTier
{
	Basic,
	Standard,
	Advanced,
	Premium
}
