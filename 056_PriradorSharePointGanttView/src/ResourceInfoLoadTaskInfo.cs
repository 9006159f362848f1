/*
 * Describes one resource load request: where to load from, either a list with view, query and
 * fields or site users filtered by group, plus the handlers waiting for the result.
 * ResourceInfoLoader joins these settings into a key with GetTaskInfoKey and uses it to merge
 * equal requests and cache their results. It later fires every handler in LoadEventHandlers. An
 * empty ListName sends the request down the user-group path instead of the list path.
 */
using System;
using System.Collections.Generic;

namespace Prirador.SharePoint.GanttView
{
    class ResourceInfoLoadTaskInfo
    {
        string _siteUrl;
        string _schemaXml;

        string _listName;
        string _viewName;
        string _queryText;
        string _valueField;
        string _tagField;

        bool _includeGroups;
        string _groupName;

        /// <summary>
        /// Callers only add to this list; the private setter keeps the instance created by the
        /// constructor, so it is never null.
        /// </summary>
        List<EventHandler<ResourceInfoLoadCompletedEventArgs>> _loadEventHandlers;

        public string SiteUrl
        {
            get
            {
                return this._siteUrl;
            }
            set
            {
                this._siteUrl = value;
            }
        }

        public string SchemaXml
        {
            get
            {
                return this._schemaXml;
            }
            set
            {
                this._schemaXml = value;
            }
        }

        public string ListName
        {
            get
            {
                return this._listName;
            }
            set
            {
                this._listName = value;
            }
        }

        public string ViewName
        {
            get
            {
                return this._viewName;
            }
            set
            {
                this._viewName = value;
            }
        }

        public string QueryText
        {
            get
            {
                return this._queryText;
            }
            set
            {
                this._queryText = value;
            }
        }

        /// <summary>
        /// ValueField is needed for list loads: its ows_ attribute becomes each resource's name,
        /// while TagField, when non-empty, fills the tag.
        /// </summary>
        public string ValueField
        {
            get
            {
                return this._valueField;
            }
            set
            {
                this._valueField = value;
            }
        }

        public string TagField
        {
            get
            {
                return this._tagField;
            }
            set
            {
                this._tagField = value;
            }
        }

        /// <summary>
        /// When false, users whose IsDomainGroup is "True" are left out of user-group loads.
        /// </summary>
        public bool IncludeGroups
        {
            get
            {
                return this._includeGroups;
            }
            set
            {
                this._includeGroups = value;
            }
        }

        /// <summary>
        /// Empty or null loads every site user; otherwise only members of that group.
        /// </summary>
        public string GroupName
        {
            get
            {
                return this._groupName;
            }
            set
            {
                this._groupName = value;
            }
        }

        public List<EventHandler<ResourceInfoLoadCompletedEventArgs>> LoadEventHandlers
        {
            get
            {
                return this._loadEventHandlers;
            }
            private set
            {
                this._loadEventHandlers = value;
            }
        }

        public ResourceInfoLoadTaskInfo()
        {
            this.LoadEventHandlers = new List<EventHandler<ResourceInfoLoadCompletedEventArgs>>();
        }

        public string GetTaskInfoKey()
        {
            return JoinStringsWithSplit(
                this.SiteUrl,
                this.SchemaXml,
                this.ListName,
                this.ValueField,
                this.TagField,
                this.ViewName,
                this.QueryText,
                this.GroupName,
                this.IncludeGroups.ToString());
        }

        public static string JoinStringsWithSplit(params string[] list)
        {
            return string.Join("/", list);
        }
    }
}
