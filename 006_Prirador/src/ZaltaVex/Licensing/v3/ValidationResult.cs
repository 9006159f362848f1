/*
 * Outcomes of a validation attempt, from Invalid (0) to Valid (4).
 */
namespace ZaltaVex.Licensing.v3 {
	internal enum ValidationResult {
		Invalid = 0,
		Canceled = 1,
		Retry = 2,
		Valid = 4
	}
}
