/*
 * The [Flags] attribute lets Primary and Secondary combine, so Primary | Secondary is 3.
 */
using System;
namespace ZaltaVex.Licensing.v3 {  
    [Flags]
    internal enum LicenseFlags {
        None = 0,
        Primary = 1,
        Secondary = 2,
    }
}
