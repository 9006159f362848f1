using System.Collections.Generic;
using System.Web;
using System.Xml;

namespace Prirador.SharePoint.FormExtender
{
    /// <summary>
    /// The Form Extender's texts by key (in no folder; written from its callers): each localization ("1033.English") is
    /// /_layouts/15/PriradorFormExtender/&lt;localization&gt;.xml holding &lt;item id="key"&gt;text&lt;/item&gt;; a missing key gives the key.
    /// </summary>
    internal static class VHelper
    {
        private const string CurrentKey = "__PriradorFormExtenderLocalization";

        internal static void InitLocalization(string localization) { HttpContext.Current.Items[CurrentKey] = localization; }

        internal static string GetLocalization(string key)
        {
            var localization = HttpContext.Current == null ? null : HttpContext.Current.Items[CurrentKey] as string;
            if (string.IsNullOrEmpty(localization)) return key;
            var cacheKey = CurrentKey + localization;
            var texts = HttpContext.Current.Items[cacheKey] as Dictionary<string, string>;
            if (texts == null)
            {
                texts = new Dictionary<string, string>();
                try
                {
                    var document = new XmlDocument { XmlResolver = null };
                    document.Load(HttpContext.Current.Server.MapPath("~/_layouts/15/PriradorFormExtender/" + localization + ".xml"));
                    foreach (XmlNode node in document.DocumentElement.ChildNodes)
                        if (node.Attributes != null && node.Attributes["id"] != null) texts[node.Attributes["id"].Value] = node.InnerText;
                }
                catch (System.Exception) { }
                HttpContext.Current.Items[cacheKey] = texts;
            }
            string text;
            return texts.TryGetValue(key, out text) ? text : key;
        }
    }

    /// <summary>The settings pages' messages (in no folder; written from its callers): the same texts as VHelper's.</summary>
    internal static class FieldsDAL
    {
        internal static void SetFESConnectionString(string localization) { VHelper.InitLocalization(localization); }

        internal static string GetMessageFromConfigValue(string key) { return VHelper.GetLocalization(key); }
    }
}
