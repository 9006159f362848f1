/*
 * Looks up localized strings in XML files under the layouts template folder, keyed by the
 * localization name that a web part stores in the request's Items. Each file is parsed at most
 * once per request, because the resulting id-to-text dictionary is cached in HttpContext.Items. An
 * unmatched id or any load failure falls back to returning the id itself.
 */
using System.Web;
using System.Xml;
using System.Web.UI;
using System.Collections.Generic;

namespace Prirador.SharePoint.SocialAggregator.Helpers
{
    public class ResourceHelper
    {
        private const string CurrentSocialAggregatorLocalization = "__CurrentSocialAggregatorLocalization";
        private const string SocialAggregatorResourcesKeyPrefix = "__PriradorSocialAggregatorResources_";
        internal const string GlobalTemplateDirectory = "~/_layouts/Prirador.SocialAggregator/";
        internal const string LayoutsImageDirectory = "~/_layouts/images/Prirador.SocialAggregator/";

        public static string GetResourceString(string id)
        {
            // Outside a request there is nothing to read, so the empty string is returned instead
            // of the id.
            if (HttpContext.Current == null)
            {
                return string.Empty;
            }

            string localization = string.Empty;
            if (HttpContext.Current.Items.Contains(CurrentSocialAggregatorLocalization))
            {
                localization = (string)HttpContext.Current.Items[CurrentSocialAggregatorLocalization];
            }

            // If no web part has set a localization in this request, the id itself is returned.
            if (string.IsNullOrEmpty(localization))
            {
                return id;
            }

            return GetResourceString(HttpContext.Current.Server, localization, id);
        }

        public static string GetResourceString(Page pageInstance, string localization, string id)
        {
            return GetResourceString(pageInstance.Server, localization, id);
        }

        /// <summary>
        /// Needs HttpContext.Current even when a server instance is passed, because the cache lives
        /// in the request's Items.
        /// </summary>
        public static string GetResourceString(HttpServerUtility serverInstance, string localization, string id)
        {
            Dictionary<string, string> strings = new Dictionary<string, string>();

            if (HttpContext.Current.Items.Contains(SocialAggregatorResourcesKeyPrefix + localization))
            {
                strings = (Dictionary<string, string>)HttpContext.Current.Items[SocialAggregatorResourcesKeyPrefix + localization];
            }
            else
            {
                XmlDocument resFile = new XmlDocument();
                try
                {
                    // With the web part's default localization, the file read is
                    // "1033.English.xml" in the template folder.
                    resFile.Load(serverInstance.MapPath(GlobalTemplateDirectory + localization + ".xml"));

                    foreach (XmlNode xml in resFile.DocumentElement.ChildNodes)
                    {
                        // Nodes without attributes, such as comments and text, are skipped. An
                        // element with no id attribute, or a repeated id, throws and sends the
                        // call to the catch. That path caches nothing, so the file is read again
                        // on the next lookup.
                        if (xml.Attributes != null)
                        {
                            strings.Add(xml.Attributes["id"].Value, xml.InnerText);
                        }
                    }

                    HttpContext.Current.Items.Add(SocialAggregatorResourcesKeyPrefix + localization, strings);
                }
                catch
                {
                    return id;
                }
            }

            if (strings.ContainsKey(id))
            {
                return strings[id];
            }

            return id;
        }

        /// <summary>
        /// Sets or replaces the request's current localization. With several web parts on one page,
        /// the last one to call this decides which file later lookups use.
        /// </summary>
        public static void AddCurrentLocalizationToContext(string localization)
        {
            if (HttpContext.Current.Items.Contains(CurrentSocialAggregatorLocalization))
            {
                HttpContext.Current.Items[CurrentSocialAggregatorLocalization] = localization;
            }
            else
            {
                HttpContext.Current.Items.Add(CurrentSocialAggregatorLocalization, localization);
            }
        }

        internal static string ResolveImageUrl(Page pageInstance, string filePath)
        {
            return pageInstance.ResolveUrl(LayoutsImageDirectory + filePath);
        }
    }
}
