/*
 * Gradient styles: linear, reflected or radial.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum GradientStyle
	{
		Linear = 0,
		Reflected = 1,
		Radial = 2
	}
}
