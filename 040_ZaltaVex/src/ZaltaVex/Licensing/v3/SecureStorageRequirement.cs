/*
 * Whether secure storage is needed: not at all, everywhere except web, or always.
 */
namespace ZaltaVex.Licensing.v3 {
  public enum SecureStorageRequirement { 
    NotRequired, 
    RequiredExceptWeb, 
    Required,
	}
}
