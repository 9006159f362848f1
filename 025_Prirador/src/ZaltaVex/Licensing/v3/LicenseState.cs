/*
 * Declares license states and a delegate for license event handlers.
 */
using System.Web.UI;

namespace ZaltaVex.Licensing.v3
{
    internal enum LicenseState
    {
        /// <summary>
        /// Unknown is 0, so an unassigned LicenseState reads as Unknown.
        /// </summary>
        Unknown = 0,
        Trial = 1,
        Licensed = 2,
        Expired = 3
    }

    internal delegate void LicenseEventHandler(object sender, ف e);
}
