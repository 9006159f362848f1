/*
 * Web part base that holds a license flag and offers a static check, which passes the placeholder
 * to VLicense.CheckLicense and returns its answer.
 */
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Prirador.KanbanTaskManager
{
    public class LicensePartBase : System.Web.UI.WebControls.WebParts.WebPart
    {
        private bool is_license_valid;

        internal bool License_is_valid
        {
            get
            {
                return is_license_valid;
            }

            set
            {
                is_license_valid = value;
            }
        }

        internal static bool CheckLicense(LicensePartBase lcb, PlaceHolder ph)
        {
            VLicense vl = new VLicense();
            return vl.CheckLicense(ph);
        }
    }
}
