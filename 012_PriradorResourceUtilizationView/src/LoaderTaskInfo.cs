using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Prirador.ResourceUtilization.View
{
    /// <summary>
    /// Class contain info for task for loading resource from sharepoint list
    /// </summary>
    internal class LoaderTaskInfo
    {
        /// <summary>
        /// Url of site
        /// </summary>
        private string siteUrl;

        /// <summary>
        /// Site url property warpper
        /// </summary>
        public string SiteUrl
        {
            get
            {
                return siteUrl;
            }

            set
            {
                siteUrl = value;
            }
        }

        /// <summary>
        /// Type of loaded items, transferred as user state
        /// </summary>
        private string itemType;

        /// <summary>
        /// Item type property warpper
        /// </summary>
        public string ItemType
        {
            // Passed to the service call as user state and part of the cache key.
            get
            {
                return itemType;
            }

            set
            {
                itemType = value;
            }
        }

        /// <summary>
        /// Name of list
        /// </summary>
        private string listName;

        /// <summary>
        /// List name field property warpper
        /// </summary>
        public string ListName
        {
            get
            {
                return listName;
            }

            set
            {
                listName = value;
            }
        }

        /// <summary>
        /// Name of source column
        /// </summary>
        private string sourceColumn;

        /// <summary>
        /// Source column field property warpper
        /// </summary>
        public string TitleField
        {
            // Column read as the resource name. "ows_" is prefixed to it when rows are read.
            get
            {
                return sourceColumn;
            }

            set
            {
                sourceColumn = value;
            }
        }

        /// <summary>
        /// Name of list view
        /// </summary>
        private string viewName;

        /// <summary>
        /// View name field property warpper
        /// </summary>
        public string ViewName
        {
            get
            {
                return viewName;
            }

            set
            {
                viewName = value;
            }
        }

        /// <summary>
        /// CAML query
        /// </summary>
        private string query;

        /// <summary>
        /// CAML query field property warpper
        /// </summary>
        public string Query
        {
            get
            {
                return query;
            }

            set
            {
                query = value;
            }
        }

        /// <summary>
        /// Name of tag column
        /// </summary>
        private string tagColumn;

        /// <summary>
        /// Tag column field warpper
        /// </summary>
        public string TagField
        {
            get
            {
                return tagColumn;
            }

            set
            {
                tagColumn = value;
            }
        }

        /// <summary>
        /// Name of group to load members
        /// </summary>
        private string groupName;

        /// <summary>
        /// Name of group to load members
        /// </summary>
        public string GroupName
        {
            get
            {
                return groupName;
            }

            set
            {
                groupName = value;
            }
        }

        /// <summary>
        /// Load users or users and groups
        /// </summary>
        private bool hasSpDomainGroup;

        /// <summary>
        /// Has sp group field property warpper
        /// </summary>
        public bool ShowDomainGroups
        {
            get
            {
                return hasSpDomainGroup;
            }

            // Also part of the cache key, so loads with and without domain groups are cached
            // separately.
            set
            {
                hasSpDomainGroup = value;
            }
        }

        /// <summary>
        /// Callbacks which will be called when loading is finished
        /// </summary>
        private List<EventHandler<ResourceInfoCollectionEventArgs>> userState;

        /// <summary>
        /// Callbacks field property wrapper
        /// </summary>
        public List<EventHandler<ResourceInfoCollectionEventArgs>> Callbacks
        {
            get
            {
                return userState;
            }

            // Set only in the constructor, so the list is never null.
            private set
            {
                userState = value;
            }
        }

        /// <summary>
        /// Consturctor of class LoaderTaskInfo
        /// </summary>
        public LoaderTaskInfo()
        {
            Callbacks = new List<EventHandler<ResourceInfoCollectionEventArgs>>();
        }

        /// <summary>
        /// Calculate hash
        /// </summary>
        public string GetCacheKey()
        {
            // Every field that shapes the request goes into the key. Two tasks with equal fields
            // share one pending load and one cached result.
            return JoinKey(this.SiteUrl,
                this.ItemType,
                this.ListName,
                this.TitleField,
                TagField,
                ViewName,
                Query,
                GroupName,
                ShowDomainGroups.ToString());
        }

        /// <summary>
        /// Calculate hash
        /// </summary>
        public static string JoinKey(params string[] parts)
        {
            // Null parts become empty. Because URLs contain "/", different field sets can join to
            // the same key, for example "a/b" with "c" and "a" with "b/c".
            return string.Join("/", parts);
        }
    }
}
