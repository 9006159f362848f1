/*
 * Product lifecycle status values; Unknown is the zero default.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum ProductStatus
	{
		Unknown,
		Pending,
		Active,
		Suspended,
		Expired,
		Revoked,
		Archived
	}
}
