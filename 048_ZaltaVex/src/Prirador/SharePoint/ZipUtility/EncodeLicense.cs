/*
 * Declares a callback that receives a SharePoint SPFile and returns nothing.
 */
using Microsoft.SharePoint;

namespace Prirador.SharePoint.ZipUtility
{
    public delegate void SetPropertiesCallBack(SPFile file);
}
