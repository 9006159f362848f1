using System;

namespace ZaltaVex.Licensing.v3
{
    /// <summary>
    /// Event data of SecureLicenseManager.HelpRequested. No copy holds it; the SuperForm's help
    /// button passes the panel shown.
    /// </summary>
    public class ValidationHelpEventArgs : EventArgs
    {
        public ValidationHelpEventArgs(System.Windows.Forms.Control panel)
        {
            Panel = panel;
        }

        public System.Windows.Forms.Control Panel { get; private set; }
    }
}
