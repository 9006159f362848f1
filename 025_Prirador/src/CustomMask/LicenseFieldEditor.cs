/*
 * Base user control for field editors that provides a static license check and an untyped
 * LicenseState slot. CheckLicense passes only the placeholder on to VLicense.CheckLicense and
 * returns its result, so the lcb and withAdd arguments have no effect.
 */
namespace Prirador.CustomMask
{
    using System.Linq.Expressions;
    using System.Web.UI.WebControls;

    using System.Web.UI.HtmlControls;

    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint.WebPartPages;

    using Microsoft.SharePoint.Utilities;

    using ZaltaVex.Licensing.v3;
    using Prirador.Licensing;
    using System.Security.Cryptography;

   
    /// <summary>
    /// Helper class in order to detect what control to use for license activating,
    /// when the application launched first time.
    /// </summary>
    public class LicenseFieldEditor : System.Web.UI.UserControl
    {
        #region member variables
        /// <summary>
        /// Backing field for LicenseState. Nothing in this class reads it.
        /// </summary>
        private object defaultFormView;
        #endregion

        #region properties 
        internal object LicenseState
        {
            get { return defaultFormView; }
            set { defaultFormView = value; }
        }

        #endregion

        #region methods

        /// <summary>
        /// The caller hides its settings when this returns false.
        /// </summary>
        internal static bool CheckLicense(FieldLicenseBaseControl lcb, PlaceHolder ph, bool withAdd)
        {
            VLicense vl = new VLicense();
            return vl.CheckLicense(ph);
        }
        #endregion
    }

}
