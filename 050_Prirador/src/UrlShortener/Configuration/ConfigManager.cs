/*
 * Stores a short-URL setting for each web application in that application's property bag. A
 * farm-wide default lives in the Central Administration web application's property bag. Each
 * setter writes or removes its value and then calls Update to persist it.
 */
using Microsoft.SharePoint.Administration;
using Prirador.UrlShortener.Helpers;  

namespace Prirador.UrlShortener.Configuration
{
    internal class ConfigManager
    {
        readonly SPWebApplication App;
        /// <summary>
        /// Read on every access, so it reflects SPAdministrationWebApplication.Local at that
        /// moment.
        /// </summary>
        static SPAdministrationWebApplication AdminApp { get { return SPAdministrationWebApplication.Local; } }

        internal ConfigManager(SPWebApplication app)
        {
            App = app;
        }

        internal bool ContainsShortUrl()
        {
            // The key counts as present even when its value is empty, unlike the default-URL check
            // below.
            return App.Properties.ContainsKey(Constants.ShortUrlPropertyName);
        }

        internal string GetShortUrl()
        {
            var result = string.Empty;
            if (ContainsShortUrl()) {
                result = App.Properties[Constants.ShortUrlPropertyName].ToString();
            }
            return result;
        }

        internal void SetShortUrl(string shortUrl)
        {
            // Null or empty input ("Not selected") removes the stored value.
            if (string.IsNullOrEmpty(shortUrl)) {
                App.Properties.Remove(Constants.ShortUrlPropertyName);
            } else if (ContainsShortUrl()) {
                // The indexer is used only when the key exists, because Hashtable.Add on an
                // existing key throws ArgumentException.
                App.Properties[Constants.ShortUrlPropertyName] = shortUrl;
            } else {
                App.Properties.Add(Constants.ShortUrlPropertyName, shortUrl);
            }
            App.Update();
        }

        internal static bool ContainsDefaultShortUrl()
        {
            var result = false;
            if (AdminApp.Properties.ContainsKey(Constants.DefaultShortUrlPropertyName)) {
                // A key whose value is null, empty or not a string reports false.
                result = !string.IsNullOrEmpty(AdminApp.Properties[Constants.DefaultShortUrlPropertyName] as string);
            }
            return result;
        }

        internal static string GetDefaultShortUrl()
        {
            var result = string.Empty;
            if (ContainsDefaultShortUrl()) {
                // This is reached only when the value is a non-empty string, so ToString returns
                // it unchanged.
                result = AdminApp.Properties[Constants.DefaultShortUrlPropertyName].ToString();
            }
            return result;
        }

        internal static void SetDefaultShortUrl(string shortUrl)
        {
            // Null or empty input ("Not selected") removes the stored value.
            // An existing key with an empty value reports false above, so Add would be called for
            // a key that already exists.
            if (string.IsNullOrEmpty(shortUrl)) {
                AdminApp.Properties.Remove(Constants.DefaultShortUrlPropertyName);
            } else if (ContainsDefaultShortUrl()) {
                AdminApp.Properties[Constants.DefaultShortUrlPropertyName] = shortUrl;
            } else {
                AdminApp.Properties.Add(Constants.DefaultShortUrlPropertyName, shortUrl);
            }
            AdminApp.Update();
        }
    }
}
