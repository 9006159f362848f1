/*
 * Five release stages, valued 0 to 4 in declared order.
 */
namespace Prirador.Licensing;

internal enum ReleaseStage
{
	Opening,
	Early,
	Middle,
	Late,
	Closing
}
