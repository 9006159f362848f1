/*
 * Three activation stages, valued 0 to 2 in declared order.
 */
namespace ZaltaVex.Licensing.v3;

internal enum ActivationStage
{
	First,
	Second,
	Third
}
