/*
 * Gives layouts pages a settable License slot that holds any object; nothing in this class reads
 * or checks the value.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.ZipUtility
{
    public class BaseLicPage : LayoutsPageBase
    {
        private object _license;

        public object License
        {
            get { return _license; }
            set { _license = value; }
        }
    }
}
