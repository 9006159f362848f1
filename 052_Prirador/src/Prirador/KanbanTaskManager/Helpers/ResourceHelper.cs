using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Globalization;

namespace Prirador.KanbanTaskManager.Helpers
{
    public class ResourceHelper
    {
        private static uint GetCurrentCultureID()
        {
            // Outside a SharePoint request there is no web, so the thread culture's LCID is used
            // instead of the site language.
            return SPContext.Current == null ? (uint)CultureInfo.CurrentCulture.LCID : (uint)SPContext.Current.Web.Language;
        }

        public static string GetLocalizedString(string resString)
        {
            var cultureID = GetCurrentCultureID();
            // Builds a "$Resources:" token against the Prirador.KanbanTaskManager resource file so
            // the key resolves for that culture.
            return SPUtility.GetLocalizedString(string.Format("$Resources:Prirador.KanbanTaskManager,{0}", resString), "Prirador.KanbanTaskManager", cultureID);
        }
    }
}
