/*
 * Picks the API handler for a request: any path containing licenses.ashx, in any letter case, gets
 * an ActionHandler, and every other path gets null.
 */
using Microsoft.SharePoint;
using System.Web;

namespace Prirador.ResourceManager.Api
{
    class RequestRouter
    {
        internal IResourceApi ResolveHandler(HttpContext context)
        {
            if (context.Request.Url.AbsolutePath.ToLower().Contains("licenses.ashx") == true)
            {
                return new ActionHandler(context);
            }
            return null;
        }
    }
}
