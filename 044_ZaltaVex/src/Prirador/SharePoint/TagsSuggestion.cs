using System;
using System.Linq;
using System.Web.Script.Services;
using System.Web.Services;
using Microsoft.SharePoint;

namespace Prirador.SharePoint
{
    /// <summary>
    /// The service the two tag extenders call (/_vti_bin/TaggingFeature/TagsSuggestion.asmx; no class stood for it): the
    /// tags of the chosen tag list that begin with the typed text, by name.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [ScriptService]
    public class TagsSuggestion : WebService
    {
        [WebMethod]
        public string[] GetTags(string prefixText, int count, TagSuggestionContextKey contextKey)
        {
            var list = contextKey == null ? null : Helper.GetTagsListByName(SPContext.Current.Site, contextKey.ListName);
            if (list == null) return new string[0];
            return list.Items.Cast<SPListItem>().Select(i => i.Title)
                .Where(t => !string.IsNullOrEmpty(t) && t.StartsWith(prefixText ?? "", StringComparison.CurrentCultureIgnoreCase))
                .OrderBy(t => t).Take(count > 0 ? count : 10).ToArray();
        }
    }
}
