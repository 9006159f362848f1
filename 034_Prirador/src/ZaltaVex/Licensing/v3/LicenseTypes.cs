/*
 * Declares two sender-plus-args delegate types and two enums for license state and activation
 * mode.
 */
namespace ZaltaVex.Licensing.v3 {
    internal delegate void LicenseEventHandler2(object sender, ETMsgEventArgs e);
    internal delegate void LicenseNoticeHandler(object sender, DbMsgEventArgs e);
    internal enum LicenseState {
        /// <summary>
        /// Zero makes Unknown the default value.
        /// </summary>
        Unknown = 0,
        Valid = 1,
        Expired = 2,
    }
    internal enum ActivationMode {
        Trial = 0,
        Full = 1,
    }
}
