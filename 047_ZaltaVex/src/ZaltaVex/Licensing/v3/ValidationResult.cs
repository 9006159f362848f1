/*
 * Invalid is 0; the other results are single bits: 1, 2 and 4.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum ValidationResult
	{
		Invalid = 0,
		Canceled = 1,
		Retry = 2,
		Valid = 4
	}
}
