using System.Web.UI;

namespace Prirador.SharePoint.Alert.Templates
{
    /// <summary>
    /// Holds licence data for derived controls, as 021's LicenseControlBase does; the value stays null until
    /// PriradorHelper.CheckLicense sets it. Typed as the runtime's licence, whose members the templates read.
    /// </summary>
    public class LicenseControlBase : UserControl
    {
        protected internal ZaltaVex.Licensing.v3.SecureLicense License { get; set; }
    }
}
