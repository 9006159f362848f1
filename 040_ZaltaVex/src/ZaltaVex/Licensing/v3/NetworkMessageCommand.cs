/*
 * Sparse command codes: Locate through ReleaseConfirm use 1 to 8, and Welcome through NotManaged
 * use 0x40 to 0x44.
 */
namespace ZaltaVex.Licensing.v3{
  internal enum NetworkMessageCommand{ 
    NotSet, 
    Locate = 1, 
    InUse = 3, 
    RequestUse = 4, 
    ReleaseUse = 7, 
    ReleaseConfirm = 8, 
    Welcome = 0x40, 
    Denied = 0x41, 
    Allowed = 0x42, 
    Reconnect = 0x43, 
    NotManaged = 0x44,
  }
}
