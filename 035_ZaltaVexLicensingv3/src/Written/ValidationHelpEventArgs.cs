using System;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Event data of SecureLicenseManager.HelpRequested. No copy holds it; its callers only pass it on.
    /// </summary>
    public class ValidationHelpEventArgs : EventArgs
    {
    }
}
