/*
 * Edge image scaling: stretched or tiled.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum EdgeScaling
	{
		Stretch,
		Tile
	}
}
