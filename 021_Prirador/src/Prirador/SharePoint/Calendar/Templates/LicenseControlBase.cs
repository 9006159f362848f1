/*
 * Gives user controls a License slot of any type that derived classes and same-assembly code can
 * read or set.
 */
using System.Web.UI;

namespace Prirador.SharePoint.Calendar.Templates
{
    public class LicenseControlBase : UserControl
    {
        private object _license = null;

        protected internal object License
        {
            get { return _license; }
            set { _license = value; }
        }
    }
}
