/*
 * Stores short-name to long-URL mappings as items in a hidden generic list on a site collection's
 * root web. Constructing an instance creates the list if it is missing, adds its three fields, and
 * makes sure the UrlId field is indexed. Reads look items up by short name or by id through CAML
 * queries and use only the first match. Save is an upsert keyed by id. Every write briefly sets
 * AllowUnsafeUpdates on the root web and restores the previous value in a finally block.
 */
using Microsoft.SharePoint;
using System;
using System.Globalization;
using System.IO;
using System.Security;
using Prirador.UrlShortener.Helpers;

namespace Prirador.UrlShortener.DataStore
{
    internal class ShortenerList
    {
        /// <summary>
        /// Internal list name, used both for creation and in the /Lists/ URL that GetList resolves.
        /// Changing it orphans existing data.
        /// </summary>
        public static readonly string ShortenerListName = "Prirador_Url_Shortener";
        public static readonly string ShortenerListTitle = "Prirador Url Shortener Data";

        public static readonly string ShortUrlFieldName = "UrlShort";
        public static readonly string LongUrlFieldName = "UrlLong";
        public static readonly string UrlIdFieldName = "UrlId";

        /// <summary>
        /// Cached on first use by ListInstance, which runs after the constructor has already
        /// ensured the list exists.
        /// </summary>
        private SPList _listInstance;

        private SPList ListInstance
        {
            get
            {
                if (_listInstance == null)
                {
                    _listInstance = GetList(site);
                }
                return _listInstance;
            }
        }

        private SPSite site;

        internal ShortenerList(SPSite site)
        {
            this.site = site;
            // The list and its fields exist before any query runs through ListInstance.
            EnsureConfigurationList(site);
        }

        internal bool ContainsName(string name)
        {
            return (GetByName(name)!=null);
        }

        internal bool ContainsId(string id)
        {
            return (GetShortNameById(id)!=null);
        }

        /// <summary>
        /// Returns the long URL of the first item whose UrlShort equals the name, or null when no
        /// item matches.
        /// </summary>
        internal string GetByName(string shortUrlName)
        {
            SPListItemCollection itemCollection = QueryListItemsByName(shortUrlName);
            if (itemCollection.Count == 0)
            {
                return null;
            }
            return itemCollection[0][LongUrlFieldName] as string;
        }

        internal string GetShortNameById(string id)
        {
            SPListItemCollection itemCollection = QueryListItemsById(id);
            if (itemCollection.Count == 0)
            {
                return null;
            }
            return itemCollection[0][ShortUrlFieldName] as string;
        }

        internal void Save(string shortUrlName, string longUrl, string id)
        {
            Validation.ArgumentNotNull(shortUrlName, "shortUrlName");
            Validation.ArgumentNotNull(longUrl, "value");
            Validation.ArgumentNotNull(id, "id");
            // The previous flag value is captured so the finally block can put it back whatever
            // happens.
            bool allowUnsafeUpdates = site.RootWeb.AllowUnsafeUpdates;
            site.RootWeb.AllowUnsafeUpdates = true;
            try
            {
                // Matching is by id, not by name. A second Save with id "42" overwrites that
                // item's short name and long URL instead of adding a row.
                var itemCollection = QueryListItemsById(id);
                if (itemCollection.Count == 0)
                {

                    SPList list = ListInstance;
                    SPListItem item = list.AddItem();
                    item[ShortUrlFieldName] = shortUrlName;
                    item[LongUrlFieldName] = longUrl;
                    item[UrlIdFieldName] = id;
                    item.Update();
                }
                else
                {
                    SPListItem item = itemCollection[0];
                    item[LongUrlFieldName] = longUrl;
                    item[ShortUrlFieldName] = shortUrlName;
                    item.Update();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                site.RootWeb.AllowUnsafeUpdates = allowUnsafeUpdates;
            }
        }

        /// <summary>
        /// Deletes only the first item with the name. Any further duplicates stay, and a missing
        /// name does nothing.
        /// </summary>
        internal void Remove(string shortUrlName)
        {
            var itemCollection = QueryListItemsByName(shortUrlName);
            if (itemCollection.Count > 0)
            {
                var item = itemCollection[0];
                item.Delete();
            }
        }

        public void EnsureConfigurationList(SPSite site)
        {
            SPWeb rootWeb = site.RootWeb;
            bool currentUnsafeUpdate = rootWeb.AllowUnsafeUpdates;
            rootWeb.AllowUnsafeUpdates = true;
            try
            {
                SPList list = GetList(site);
                // Tracks whether any change was made, so list.Update runs only once and only when
                // needed.
                bool needUpdate = false;
                if (list == null)
                {
                    Guid listId = rootWeb.Lists.Add(ShortenerListName, ShortenerListTitle, SPListTemplateType.GenericList);
                    list = rootWeb.Lists[listId];
                    needUpdate = true;
                }
                if (EnsureFields(list))
                {
                    needUpdate = true;
                }
                SPField urlIdField = list.Fields[UrlIdFieldName];
                bool needNewIndex = true;
                // Looks for an existing single-field index whose field title is UrlId. An index
                // over several fields does not count.
                foreach (SPFieldIndex fieldIndex in list.FieldIndexes)
                {
                    if (fieldIndex.FieldCount == 1 && list.Fields[fieldIndex.GetField(0)].Title == UrlIdFieldName)
                    {
                        needNewIndex = false;
                        break;
                    }
                }
                
                if (needNewIndex)
                {
                    try
                    {
                        list.FieldIndexes.Add(urlIdField);
                        needUpdate = true;
                    }
                    catch (Exception)
                    {
                    }
                    
                }
                // Hiding the list keeps it out of normal site navigation. It counts as a change,
                // so Update runs.
                if (!list.Hidden)
                {
                    list.Hidden = true;
                    needUpdate = true;
                }

                if (needUpdate)
                {
                    list.Update();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                rootWeb.AllowUnsafeUpdates = currentUnsafeUpdate;
            }
        }

        private SPList GetList(SPSite site)
        {
            try
            {
                SPWeb rootWeb = site.RootWeb;
                string listUrl = string.Format("/Lists/{0}", ShortenerListName);
                string url = null;
                // A root web at "/" would otherwise give "//Lists/..."; for "/sites/a" the result
                // is "/sites/a/Lists/Prirador_Url_Shortener".
                if(rootWeb.ServerRelativeUrl == "/")
                {
                   url = listUrl;
                }
                else
                {
                    url = rootWeb.ServerRelativeUrl + listUrl;
                }

                SPList list = rootWeb.GetList(url);
                return list;
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        private bool EnsureFields(SPList list)
        {
            bool needUpdate = false;

            if (!list.Fields.ContainsField(UrlIdFieldName))
            {
                // UrlId is a single-line text field so that it can take the index added in
                // EnsureConfigurationList. The two URL fields are multi-line Note fields. All
                // three are required.
                list.Fields.Add(UrlIdFieldName, SPFieldType.Text, true);
                needUpdate = true;
            }

            if (!list.Fields.ContainsField(ShortUrlFieldName))
            {
                list.Fields.Add(ShortUrlFieldName, SPFieldType.Note, true);
                needUpdate = true;
            }

            if (!list.Fields.ContainsField(LongUrlFieldName))
            {
                list.Fields.Add(LongUrlFieldName, SPFieldType.Note, true);
                needUpdate = true;
            }

            return needUpdate;

        }

        private SPListItemCollection QueryListItemsByName(string name)
        {
            // SecurityElement.Escape keeps the value from breaking the CAML XML. For example,
            // "a&b" is sent as "a&amp;b".
            string queryString = string.Format(CultureInfo.InvariantCulture, 
                    @"<Where>
                                        <Eq><FieldRef Name='{0}' /><Value Type='Text'>{1}</Value></Eq>
                                        </Where>", ShortUrlFieldName, SecurityElement.Escape(name));
                                        
            SPList list = ListInstance;
            var query = new SPQuery();
            query.Query = queryString;
            // Restricting view fields to the three columns keeps the returned items small. Both
            // query methods request the same set.
            query.ViewFields = string.Format(@"<FieldRef Name='{0}'/><FieldRef Name='{1}'/><FieldRef Name='{2}'/>",
                                                ShortUrlFieldName, LongUrlFieldName, UrlIdFieldName);
            return list.GetItems(query);
        }

        private SPListItemCollection QueryListItemsById(string id)
        {
            string queryString = string.Format(CultureInfo.InvariantCulture,
                    @"<Where>
                                        <Eq><FieldRef Name='{0}' /><Value Type='Text'>{1}</Value></Eq>
                                        </Where>", UrlIdFieldName, SecurityElement.Escape(id));

            SPList list = ListInstance;
            var query = new SPQuery();
            query.Query = queryString;
            query.ViewFields = string.Format(@"<FieldRef Name='{0}'/><FieldRef Name='{1}'/><FieldRef Name='{2}'/>",
                                                ShortUrlFieldName, LongUrlFieldName, UrlIdFieldName);
            return list.GetItems(query);
        }
    }
}
