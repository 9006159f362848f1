/*
 * Whether secure storage is required: never, everywhere except on the web, or always.
 */
using System.Security;

namespace ZaltaVex.Licensing.v3 {
	public enum SecureStorageRequirement {
		NotRequired = 0,
		RequiredExceptWeb = 1,
		Required = 2
	}
}
