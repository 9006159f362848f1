/*
 * Resolves the UI locale and localized strings for the uploader. CurrentUICulture prefers the
 * regional settings' locale id, and GetResourceString looks ids up in the
 * Prirador.SharePoint.FileUploader.Resources file for that locale.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.FileUploaderWeb
{
    /// <summary>
    /// Resource helper class
    /// </summary>
    public static class ResourceHelper
    {
        /// <summary>
        /// Current culture
        /// </summary>
        /// <returns>Locale id</returns>
        public static uint CurrentUICulture()
        {
            // If reading the regional settings throws, the web's language is used instead.
            try
            {
                return (uint)SPContext.Current.RegionalSettings.LocaleId;
            }
            catch (Exception)
            {
                return (uint)SPContext.Current.Web.Language;
            }
        }

        /// <summary>
        /// GetResourceString in current culture
        /// </summary>
        /// <param name="id">id of resource</param>
        /// <returns>location string</returns>
        public static string GetResourceString(string id)
        {
            return GetResourceString(id, string.Empty);
        }

        /// <summary>
        /// Get localization string with "Prirador.SharePoint.FileUploader.Resources" prefix
        /// </summary>
        /// <param name="id">id of resource</param>
        /// <param name="defaultValue">Value returned when the resource is not found</param>
        /// <returns>Return defaultValue in case of an error</returns>
        public static string GetResourceString(string id, string defaultValue)
        {
            // A null or empty id yields defaultValue, and so does a lookup that returns null or
            // empty; the single-argument overload passes an empty string as that default.
            if (string.IsNullOrEmpty(id))
            {
                return defaultValue;
            }
            
            var cultureId = CurrentUICulture();
            // The $Resources:file,key form names the resource file and the key; the culture id
            // chooses the language.
            var str = SPUtility.GetLocalizedString("$Resources:Prirador.SharePoint.FileUploader.Resources," + id, "Prirador.SharePoint.FileUploader.Resources", cultureId);
            if (!string.IsNullOrEmpty(str))
            {
                return str;
            }

            return defaultValue;
        }
    }
}
