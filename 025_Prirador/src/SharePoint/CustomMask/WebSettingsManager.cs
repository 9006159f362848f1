/*
 * Writes and removes a web setting in both Properties and AllProperties. Each change is then saved
 * with web.Update and web.Properties.Update, so the two property bags hold the same value.
 */
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.CustomMask
{
    public static class WebSettingsManager
    {
        public static void RemoveSettings(SPWeb web, string propertyKey)
        {
            web.AllProperties.Remove(propertyKey);
            web.Properties[propertyKey] = null;
            web.Update();
            web.Properties.Update();
        }

        public static void AddSettings(SPWeb web, string propertyKey, string settingsString)
        {
            web.Properties[propertyKey] = settingsString;
            web.AllProperties[propertyKey] = settingsString;
            web.Update();
            web.Properties.Update();

        }
    }
}
