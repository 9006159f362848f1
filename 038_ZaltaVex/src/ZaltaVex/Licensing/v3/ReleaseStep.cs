/*
 * Seven release steps, valued 0 to 6 in declared order.
 */
namespace ZaltaVex.Licensing.v3;

internal enum ReleaseStep
{
	Alpha,
	Beta,
	Gamma,
	Delta,
	Epsilon,
	Zeta,
	Eta
}
