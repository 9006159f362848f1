using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Smpp
{
    // source: SMPP v3.4, Issue 1.2, October 12, 1999, section 5.2.5

    /// <summary>
    /// Defines Type of Number (TON) constants
    /// </summary>
    public enum TonConstant : byte
    {
        /// <summary>
        /// The byte value goes on the wire as the type of number, so the member order here does not
        /// matter.
        /// </summary>
        Unknown = 0x00,
        /// <summary>
        /// Written as an offset from Unknown; Data resolves to 0x03.
        /// </summary>
        Data = 0x00 + 0x03,
        ISDN = 0x00 + 0x01,
        Telex = 0x00 + 0x04,
        LandMobile = 0x00 + 0x06,
        National = 0x00 + 0x08,
        Private = 0x00 + 0x09,
        ERMES = 0x00 + 0x0a,
        Internet = 0x00 + 0x0e,
        WAPClientId = 0x00 + 0x12,
    }
}
