/*
 * Whether an edge image is stretched or tiled.
 */
namespace ZaltaVex.Licensing.v3{
	internal enum EdgeScaling { 
    Stretch, 
    Tile, 
	}
}
