/*
 * Import choice: either NotSet (0) or Merge (explicitly 1).
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum ImportMode
	{
		NotSet,
		Merge = 1
	}
}
