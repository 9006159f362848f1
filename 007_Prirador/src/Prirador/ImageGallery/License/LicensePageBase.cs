/*
 * Serves as a base for layouts pages that must pass a license check. Both static helpers create a
 * new VLicense on each call and return its verdict; one of them also passes a PlaceHolder along.
 */
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;


namespace Prirador.ImageGallery.License
{
    public class LicensePageBase : LayoutsPageBase
    {
        #region Properties

        private object _payload;

        internal object LicenseState
        {
            get { return _payload; }
            set { _payload = value; }
        }


        #endregion

        #region Constructor

        public LicensePageBase()
        {

        }

        #endregion

        #region Methods

        internal static bool CheckLicense(PlaceHolder ph)
        {
            var vValidator = new VLicense();
            return vValidator.CheckLicense(ph);
        }

        internal static bool CheckLicense()
        {
            var vValidator = new VLicense();
            return vValidator.CheckLicense();
        }
        #endregion
    }
}
