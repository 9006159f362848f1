/*
 * Declares an internal ToolPart subclass with no members, so it behaves exactly like its base.
 */
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;

namespace Prirador.ClockAndWeather.WebPart.PriradorTime
{
    class ColorSettingsToolPart : ToolPart
    {
    }
}
