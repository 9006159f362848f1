/*
 * Profile lifecycle states, Unknown (0) through Archived (6), numbered without gaps.
 */
namespace ZaltaVex.Licensing.v3 {    
    internal enum ProfileStatus {
        Unknown = 0,
        Pending = 1,
        Active = 2,
        Suspended = 3,
        Expired = 4,
        Revoked = 5,
        Archived = 6,
    }
}
