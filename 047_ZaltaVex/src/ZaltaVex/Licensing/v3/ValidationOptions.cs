/*
 * Severity levels as separate bits 2, 4 and 8, with None at 0 and no value at 1.
 */
namespace ZaltaVex.Licensing.v3

{
	internal enum ValidationOptions
	{
		None = 0,
		Warning = 2,
		Error = 4,
		Fatal = 8
	}
}
