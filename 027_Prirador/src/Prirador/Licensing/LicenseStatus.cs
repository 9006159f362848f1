/*
 * Lists license states with explicit int values, from Unlicensed (0) to Revoked (4).
 */
namespace Prirador.Licensing {    
    internal enum LicenseStatus : int {
        Unlicensed = 0,
        Trial = 1,
        Licensed = 2,
        Expired = 3,
        Revoked = 4,
    }
}
