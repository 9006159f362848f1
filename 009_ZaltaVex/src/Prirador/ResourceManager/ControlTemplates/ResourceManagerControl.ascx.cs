/*
 * Holds a route string for a user control that also declares style and script registration
 * controls; the shown code only stores and returns the route.
 */
using Microsoft.SharePoint.WebControls;
using System.Web.UI;
using Prirador.ResourceManager.Model;

namespace Prirador.ResourceManager.ControlTemplates
{
    public class ResourceManagerControl : UserControl
    {
        /// <summary>
        /// Backing field for Route; it stays null until a value is set.
        /// </summary>
        private string _route;

        protected CssRegistration RUVendorCss;
        protected CssRegistration RUAppCss;
        protected ScriptLink RUMainJs;
        protected ScriptLink RUruntimeJs;
        protected ScriptLink RUpolyfillsJs;
        protected ScriptLink RUvendorJs;
        protected ScriptLink RUresizeJs;

        public string Route
        {
            get { return _route; }
            set { _route = value; }
        }
    }
}
