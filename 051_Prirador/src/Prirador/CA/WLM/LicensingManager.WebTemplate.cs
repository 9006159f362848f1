/*
 * Declares an internal class whose only member is a parameterless constructor that calls the base
 * object constructor; it holds no state or behavior.
 */
using System.Windows.Forms;
using System.Web;
using System.Security.Policy;
using System.Xml.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration.Claims;
namespace Prirador.CA.WLM
{
    internal class WebTemplate
    { 
        public WebTemplate() : base() { }
    }
}
