/*
 * Carries one request's query-string collection and URL as read-only values; only code in the same
 * assembly can construct one.
 */
using System.Collections.Specialized;

namespace Prirador.SharePoint.PivotView
{
    public class CollectionRequestContext
    {
        internal CollectionRequestContext(NameValueCollection query, string url)
        {
            Query = query;
            Url = url;
        }
        public NameValueCollection Query { get; private set; }
        public string Url { get; private set; }
    }
}
