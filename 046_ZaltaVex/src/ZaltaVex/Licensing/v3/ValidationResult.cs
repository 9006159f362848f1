/*
 * Invalid is zero and the default; Canceled is 1, Retry 2 and Valid 4.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum ValidationResult
	{
		Invalid = 0,
		Canceled,
		Retry,
		Valid = 4
	}
}
