/*
 * Base web part that holds an opaque LicenseData object for derived parts. It exposes a static
 * check that passes the part, a placeholder and a flag to a new VLicense instance.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Page = System.Web.UI.Page;

namespace Prirador.SharePoint.FileDeleter
    {
    public class LicensePartBase : Microsoft.SharePoint.WebPartPages.WebPart
        {
        private object _licenseData;

        internal object LicenseData
            {
            get
                {
                return _licenseData;
                }
            set
                {
                _licenseData = value;
                }
            }

        /// <summary>
        /// Creates a fresh VLicense for each call and returns whatever its CheckLicense reports for
        /// these three arguments.
        /// </summary>
        internal static bool CheckLicense(LicensePartBase lcb, PlaceHolder ph, bool withAdd)
            {
            VLicense license = new VLicense();
            return license.CheckLicense(lcb, ph, withAdd);
            }
        }
    }
