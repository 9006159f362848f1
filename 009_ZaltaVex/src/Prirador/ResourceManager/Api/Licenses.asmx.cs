using System.Security.Authentication;
using System.Web;
using System.Web.Services;
using Prirador.ResourceManager.Model;
using Prirador.ResourceManager.Helpers;


namespace Prirador.ResourceManager.Api
{
    /// <summary>
    /// Summary description for Licenses
    /// </summary>
    public class Licenses : BaseHttpHandler
    {
    }
}
