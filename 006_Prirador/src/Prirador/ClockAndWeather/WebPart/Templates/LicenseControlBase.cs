/*
 * A user control base class that holds a License object of any type, reachable from derived
 * classes and the assembly.
 */
namespace Prirador.ClockAndWeather.WebPart.Templates

{
    using System.Web.UI;

    public class LicenseControlBase : UserControl
    {

        private object _license;
        protected internal object License
        {
            get { return _license; }
            set { _license = value; }
        }
    }
}
