/*
 * Gradient shapes: linear, reflected or radial.
 */
namespace ZaltaVex.Licensing.v3 {
	internal enum GradientStyle { 
    Linear, 
    Reflected, 
    Radial, 
	}
}
