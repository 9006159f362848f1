/*
 * Chooses between stretching and tiling an edge, with Stretch as the zero default.
 */
namespace ZaltaVex.Licensing.v3
{
    internal enum EdgeScaling
    {
        Stretch,
        Tile
    }
}
