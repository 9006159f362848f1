// Written from their callers (the tool parts and editor parts, PivotHttpHandlers): the web part's settings, kept as XML
// strings in its properties (WebHelper.Serialize), and the data source and facet category they hold.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.Linq;
using Microsoft.SharePoint;
using Prirador.SharePoint.PivotView.DataSources;
using Prirador.SharePoint.PivotView.Helpers;

namespace Prirador.SharePoint.PivotView
{
    /// <summary>
    /// A data source of the collection: a SharePoint list of the current web (ListName), the site's user directory (its user
    /// information list), a directory (ConnectionString: its LDAP path, LDAP://host:port/base DN; Query: an LDAP filter) or
    /// SQL Server (ConnectionString; Query: a select whose first column names the item).
    /// </summary>
    [Serializable]
    public class DataSourceBase
    {
        public Guid ID { get; set; } = Guid.NewGuid();
        public SourceType DataSourceType { get; set; }
        public string ListName { get; set; }
        public string ConnectionString { get; set; }
        public string Query { get; set; }

        /// <summary>The source's items: a name, a link, and a value by facet name (a directory's attributes by ADProperyCollection label or name).</summary>
        public IEnumerable<(string Name, string Href, Func<string, object> Value)> GetRows(SPWeb web)
        {
            if (DataSourceType == SourceType.AD)
                using (var searcher = new DirectorySearcher(new DirectoryEntry(ConnectionString), string.IsNullOrEmpty(Query) ? "(objectClass=person)" : Query))
                    foreach (SearchResult result in searcher.FindAll())
                        yield return (Attribute(result, "cn") as string, result.Path, name => Attribute(result, ADProperyCollection.Properties.Where(p => p.Label == name).Select(p => p.Name).FirstOrDefault() ?? name));
            else if (DataSourceType == SourceType.SQL)
                using (var connection = new SqlConnection(ConnectionString))
                using (var command = new SqlCommand(Query, connection))
                {
                    connection.Open();
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            var row = Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => reader.IsDBNull(i) ? null : reader.GetValue(i), StringComparer.OrdinalIgnoreCase);
                            yield return (Convert.ToString(reader.GetValue(0)), "", name => row.TryGetValue(name, out var value) ? value : null);
                        }
                }
            else
                foreach (SPListItem item in (DataSourceType == SourceType.UserDirectory ? web.SiteUserInfoList : web.Lists[ListName]).Items)
                    yield return (item.Title, web.Url + "/" + item.Url, name => item[name]);
        }

        private static object Attribute(SearchResult result, string name)
        {
            return result.Properties.Contains(name) && result.Properties[name].Count > 0 ? result.Properties[name][0] : null;
        }
    }
}

namespace Prirador.SharePoint.PivotView.Helpers
{
    /// <summary>A facet category: Name is the list column it shows.</summary>
    [Serializable]
    public class FacetCategory
    {
        public Guid ID { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public FacetType FacetType { get; set; }
        public string DisplayFormat { get; set; }
        public bool IsTextFilter { get; set; }
        public bool IsShowInFacetPane { get; set; }
        public bool IsShowInInfoPane { get; set; }
    }
}

namespace Prirador.SharePoint.PivotView.ToolParts.ToolPartProperties
{
    public class CollectionProperties { public string Name { get; set; } }
    public class DataSourcesProperties { public List<DataSourceBase> DataSources { get; set; } = new List<DataSourceBase>(); }
    public class FacetCategoriesProperties { public List<FacetCategory> FacetCategories { get; set; } = new List<FacetCategory>(); }

    public class ActionProperties
    {
        public string ActionName { get; set; }
        public string ActionDescr { get; set; }
        public bool ActionEnabled { get; set; }
        public bool OpenLinkInNewWindow { get; set; }
    }

    public class ToolbarCustomActionProperties
    {
        public string ActionName { get; set; }
        public ActionTypeEnum ActionType { get; set; }
        public string ActionUrl { get; set; }
        public string ActionScript { get; set; }
        public string IconUrl { get; set; }
        public string CheckText { get; set; }
        public string CheckToolTip { get; set; }
        public bool EnableMultipleSelection { get; set; }
        public bool ShowToolbarActionButton { get; set; }
        public string FacetCategoryKey { get; set; }
        public string FacetCategoryValue { get; set; }
    }
}
