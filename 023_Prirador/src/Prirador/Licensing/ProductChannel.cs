/*
 * Five release channels, valued 0 to 4 in declared order from Stable.
 */
namespace Prirador.Licensing
{
	internal enum ProductChannel
	{
		Stable,
		Beta,
		Preview,
		Internal,
		Nightly
	}
}
