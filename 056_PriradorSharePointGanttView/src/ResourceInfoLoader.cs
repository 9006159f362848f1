/*
 * Loads resources, either items of a SharePoint list through Lists.asmx or users through
 * UserGroup.asmx, and reports them to waiting handlers. Callers queue requests with PushRequest,
 * which merges requests that share a GetTaskInfoKey so one service call serves all their handlers.
 * LoadAllTasks drains the queue, answering from the result cache when it can and otherwise
 * creating one loader per request. Each loader sends one asynchronous SOAP call; its completion
 * handler parses the XML reply, caches a successful result and raises LoadCompleted with a clone
 * for each subscriber. Both static dictionaries are guarded by locking the result cache.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Linq;
using Prirador.SharePoint.GanttView.Services.Lists;
using Prirador.SharePoint.GanttView.Services.UserGroup;

namespace Prirador.SharePoint.GanttView
{
    class ResourceInfoLoader
    {
        /// <summary>
        /// Raised once per service reply, even after a failure; subscribers are called one by one,
        /// each with its own clone of the collection.
        /// </summary>
        public event EventHandler<ResourceInfoLoadCompletedEventArgs> LoadCompleted;

        public string SiteUrl
        {
            get;
            set;
        }

        /// <summary>
        /// Set by Load and LoadUserGroup and read again when the reply arrives, for field names and
        /// the cache key, so it must not be replaced while a call is pending.
        /// </summary>
        public ResourceInfoLoadTaskInfo TaskInfo
        {
            get;
            set;
        }

        /// <summary>
        /// Only null is rejected; the URL is not otherwise checked.
        /// </summary>
        public ResourceInfoLoader(string siteUrl)
        {
            if(siteUrl == null) 
            {
                throw new ArgumentNullException("siteUrl");
            }

            this.SiteUrl = siteUrl;
        }

        /// <summary>
        /// Requests the value field and, when given, the tag field of every matching item; the
        /// completion handler is subscribed before the call is made.
        /// </summary>
        public void Load(ResourceInfoLoadTaskInfo taskInfo)
        {
            if(taskInfo == null) 
            {
                throw new ArgumentNullException("taskInfo");
            }

            this.TaskInfo = taskInfo;

            ListsSoapClient siteSoapClient = GetListsSoapClient();
            siteSoapClient.GetListItemsCompleted += new EventHandler<GetListItemsCompletedEventArgs>(OnFillResourceCollectionFromListCompletedEvent);
                
            List<string> viewFields = new List<string>();
            viewFields.Add(this.TaskInfo.ValueField);

            if (!string.IsNullOrEmpty(this.TaskInfo.TagField))
            {
                viewFields.Add(this.TaskInfo.TagField);
            }

            XElement xElement = null;
            // QueryText must hold one well-formed XML element, which is wrapped in a Query
            // element; otherwise XElement.Parse throws here, before any call is made. With no
            // text, null is sent.
            if (!string.IsNullOrEmpty(this.TaskInfo.QueryText))
            {
                xElement = new XElement("Query", XElement.Parse(this.TaskInfo.QueryText));
            }

            // The row limit is int.MaxValue as text, so the request sets no practical cap; the
            // options leave mandatory columns out, ask for dates not in UTC and set a recursive
            // scope in the view attributes.
            siteSoapClient.GetListItemsAsync(
                           this.TaskInfo.ListName,
                           this.TaskInfo.ViewName,
                           xElement,
                           new XElement("ViewFields", CreateViewFields(viewFields)),
                           int.MaxValue.ToString(),
                           new XElement("QueryOptions",
                               XElement.Parse("<IncludeMandatoryColumns>FALSE</IncludeMandatoryColumns>"),
                               XElement.Parse("<DateInUtc>FALSE</DateInUtc>"),
                               XElement.Parse("<ViewAttributes Scope='" + ViewScope.RecursiveAll + "' ModerationType='Moderator' />")
                           ),
                           this.TaskInfo.SchemaXml);


        }

        /// <summary>
        /// An empty GroupName asks for all users of the site and a non-empty one for that group's
        /// members; the two completion events use different argument types, so each binds to its
        /// own handler overload.
        /// </summary>
        public void LoadUserGroup(ResourceInfoLoadTaskInfo taskInfo)
        {
            if (taskInfo == null)
            {
                throw new ArgumentNullException("taskInfo");
            }

            this.TaskInfo = taskInfo;

            UserGroupSoapClient userGroupSoapClient = GetUserGroupSoapClient();
            if (string.IsNullOrEmpty(taskInfo.GroupName))
            {
                userGroupSoapClient.GetUserCollectionFromSiteCompleted +=
                    new EventHandler<GetUserCollectionFromSiteCompletedEventArgs>(OnFillResourceCollectionFromUserGroupCompletedEvent);
                userGroupSoapClient.GetUserCollectionFromSiteAsync();
            }
            else
            {
                userGroupSoapClient.GetUserCollectionFromGroupCompleted +=
                    new EventHandler<GetUserCollectionFromGroupCompletedEventArgs>(OnFillResourceCollectionFromUserGroupCompletedEvent);
                userGroupSoapClient.GetUserCollectionFromGroupAsync(taskInfo.GroupName);
            }
        }

        /// <summary>
        /// Each call gets a new client. Transport security is switched on for https URLs, and
        /// replies up to 104857600 bytes (100 × 1024 × 1024) are accepted.
        /// </summary>
        private ListsSoapClient GetListsSoapClient()
        {
            BasicHttpBinding basicHttpBinding = new BasicHttpBinding();
            if (this.IsSecureUrl(this.SiteUrl))
            {
                basicHttpBinding.Security.Mode = BasicHttpSecurityMode.Transport;
            }
            basicHttpBinding.MaxReceivedMessageSize = 104857600;
            EndpointAddress endpointAddress = new EndpointAddress(this.SiteUrl + "/_vti_bin/Lists.asmx");
            ListsSoapClient proxyClient = new ListsSoapClient(basicHttpBinding, endpointAddress);
            return proxyClient;
        }

        /// <summary>
        /// Same binding rules as GetListsSoapClient, pointed at the user and group service.
        /// </summary>
        private UserGroupSoapClient GetUserGroupSoapClient()
        {
            BasicHttpBinding basicHttpBinding = new BasicHttpBinding();
            if (this.IsSecureUrl(this.SiteUrl))
            {
                basicHttpBinding.Security.Mode = BasicHttpSecurityMode.Transport;
            }
            basicHttpBinding.MaxReceivedMessageSize = 104857600;
            EndpointAddress endpointAddress = new EndpointAddress(this.SiteUrl + "/_vti_bin/UserGroup.asmx");
            UserGroupSoapClient proxyClient = new UserGroupSoapClient(basicHttpBinding, endpointAddress);
            return proxyClient;
        }

        private bool IsSecureUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            return url.StartsWith("https", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Each name becomes a FieldRef marked Nullable. A name containing an apostrophe breaks the
        /// quoted attribute and makes XElement.Parse throw.
        /// </summary>
        private static XElement[] CreateViewFields(List<string> viewFields)
        {
            if (viewFields == null)
            {
                return new XElement[0];
            }

            List<XElement> viewFieldList = new List<XElement>();
            foreach (string field in viewFields)
            {
                viewFieldList.Add(
                    XElement.Parse(string.Format("<FieldRef Name='{0}' Nullable='TRUE' />", field)));
            }
            return viewFieldList.ToArray();
        }

        /// <summary>
        /// Builds the collection from the reply's z:row elements at any depth, keeping only rows
        /// whose cleaned name is non-empty.
        /// </summary>
        private void OnFillResourceCollectionFromListCompletedEvent(object sender, GetListItemsCompletedEventArgs e)
        {
            ResourceInfoCollection resourceInfoCollection = new ResourceInfoCollection();
            bool failed = false;

            // Any failure, such as a faulted call or a non-numeric ows_ID, is swallowed. The
            // finally block still reports whatever rows were collected before the failure,
            // possibly none, but does not cache them.
            try
            {
                ListsSoapClient client = (ListsSoapClient)sender;
                XElement result = e.Result;

                // The prefixes must map to the reply's rowset namespaces or the XPath finds
                // nothing; only z is used in the query.
                XmlNamespaceManager resultXmlNamespaceManager = new XmlNamespaceManager(new NameTable());
                resultXmlNamespaceManager.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
                resultXmlNamespaceManager.AddNamespace("rs", "urn:schemas-microsoft-com:rowset");
                resultXmlNamespaceManager.AddNamespace("z", "#RowsetSchema");

                foreach (var row in result.XPathSelectElements("//z:row", resultXmlNamespaceManager))
                {
                    ResourceInfo resourceInfo = new ResourceInfo();
                    resourceInfo.ID = int.Parse(row.GetAttributeValue("ows_ID"));
                    resourceInfo.Name = row.GetAttributeValue("ows_" + this.TaskInfo.ValueField) ?? string.Empty;
                    // Strips type prefixes from lookup-style values, e.g. "float;#3.5" becomes
                    // "3.5". A missing attribute gives an empty name.
                    if (resourceInfo.Name.StartsWith("string;#"))
                    {
                        resourceInfo.Name = resourceInfo.Name.Substring("string;#".Length);
                    }
                    if (resourceInfo.Name.StartsWith("float;#"))
                    {
                        resourceInfo.Name = resourceInfo.Name.Substring("float;#".Length);
                    }
                    // Without a tag field, Tag is left at its default.
                    if (!string.IsNullOrEmpty(this.TaskInfo.TagField))
                    {
                        resourceInfo.Tag = row.GetAttributeValue("ows_" + this.TaskInfo.TagField);
                    }
                    if (!string.IsNullOrEmpty(resourceInfo.Name))
                    {
                        resourceInfoCollection.Add(resourceInfo);
                    }
                }
                // Sorting happens only on the list path; the user-group handlers keep the reply's
                // order.
                resourceInfoCollection.Sort();
            }
            catch(Exception)
            {
                failed = true;
            }
            finally
            {
                // The key is rebuilt from TaskInfo, so it matches the one LoadAllTasks checks and
                // later requests with the same settings hit the cache.
                string resultFilterKey = this.TaskInfo.GetTaskInfoKey();
                lock (_resourceLoaderCache)
                {
                    // Results of a load that did not fail are cached, so later requests with the
                    // same key reuse them without calling the service.
                    if (!failed)
                        _resourceLoaderCache[resultFilterKey] = resourceInfoCollection;
                }

                if (this.LoadCompleted != null)
                {
                    // Each subscriber is called separately with a fresh Clone(), so no handler
                    // receives the cached instance itself.
                    foreach (var loadCompletedEventHandler in this.LoadCompleted.GetInvocationList())
                    {
                        EventHandler<ResourceInfoLoadCompletedEventArgs> loadEventHandler =
                            (EventHandler<ResourceInfoLoadCompletedEventArgs>)loadCompletedEventHandler;

                        loadEventHandler(this, new ResourceInfoLoadCompletedEventArgs(resourceInfoCollection.Clone()));
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as the list handler, for a group's members: s:User elements in the directory
        /// namespace, with domain groups skipped unless IncludeGroups is set. Example:
        /// IsDomainGroup "True" with IncludeGroups false skips the user; any other value keeps it.
        /// </summary>
        private void OnFillResourceCollectionFromUserGroupCompletedEvent(object sender, GetUserCollectionFromGroupCompletedEventArgs e)
        {
            ResourceInfoCollection resourceInfoCollection = new ResourceInfoCollection();
            bool failed = false;

            try
            {
                UserGroupSoapClient client = (UserGroupSoapClient)sender;
                XElement result = e.Result;

                XmlNamespaceManager resultXmlNamespaceManager = new XmlNamespaceManager(new NameTable());
                resultXmlNamespaceManager.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/directory/");

                foreach(var user in result.XPathSelectElements("//s:User", resultXmlNamespaceManager))
                {
                    string isDomainGroup = user.GetAttributeValue("IsDomainGroup");
                    if(isDomainGroup == "True" && !this.TaskInfo.IncludeGroups)
                    {
                        continue;
                    }

                    ResourceInfo resourceInfo = new ResourceInfo();
                    // A non-numeric ID makes int.Parse throw, which ends the loop and marks the
                    // load as failed; users already added are still reported.
                    resourceInfo.ID = int.Parse(user.GetAttributeValue("ID"));
                    resourceInfo.Name = user.GetAttributeValue("Name");
                    if (!string.IsNullOrEmpty(resourceInfo.Name))
                    {
                        resourceInfoCollection.Add(resourceInfo);
                    }
                }
            }
            catch (Exception)
            {
                failed = true;
            }
            finally
            {
                string resultFilterKey = this.TaskInfo.GetTaskInfoKey();
                lock (_resourceLoaderCache)
                {
                    if (!failed)
                        _resourceLoaderCache[resultFilterKey] = resourceInfoCollection;
                }

                if (this.LoadCompleted != null)
                {
                    foreach (var loadCompletedEventHandler in this.LoadCompleted.GetInvocationList())
                    {
                        EventHandler<ResourceInfoLoadCompletedEventArgs> loadEventHandler =
                            (EventHandler<ResourceInfoLoadCompletedEventArgs>)loadCompletedEventHandler;

                        loadEventHandler(this, new ResourceInfoLoadCompletedEventArgs(resourceInfoCollection.Clone()));
                    }
                }
            }
        }

        /// <summary>
        /// Same body as the group overload, bound to the site-wide user reply type.
        /// </summary>
        private void OnFillResourceCollectionFromUserGroupCompletedEvent(object sender, GetUserCollectionFromSiteCompletedEventArgs e)
        {
            ResourceInfoCollection resourceInfoCollection = new ResourceInfoCollection();
            bool failed = false;

            try
            {
                UserGroupSoapClient client = (UserGroupSoapClient)sender;
                XElement result = e.Result;

                XmlNamespaceManager resultXmlNamespaceManager = new XmlNamespaceManager(new NameTable());
                resultXmlNamespaceManager.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/directory/");

                foreach (var user in result.XPathSelectElements("//s:User", resultXmlNamespaceManager))
                {
                    string isDomainGroup = user.GetAttributeValue("IsDomainGroup");
                    if (isDomainGroup == "True" && !this.TaskInfo.IncludeGroups)
                    {
                        continue;
                    }

                    ResourceInfo resourceInfo = new ResourceInfo();
                    resourceInfo.ID = int.Parse(user.GetAttributeValue("ID"));
                    resourceInfo.Name = user.GetAttributeValue("Name");
                    if (!string.IsNullOrEmpty(resourceInfo.Name))
                    {
                        resourceInfoCollection.Add(resourceInfo);
                    }
                }
            }
            catch (Exception)
            {
                failed = true;
            }
            finally
            {
                string resultFilterKey = this.TaskInfo.GetTaskInfoKey();
                lock (_resourceLoaderCache)
                {
                    if (!failed)
                        _resourceLoaderCache[resultFilterKey] = resourceInfoCollection;
                }

                if (this.LoadCompleted != null)
                {
                    foreach (var loadCompletedEventHandler in this.LoadCompleted.GetInvocationList())
                    {
                        EventHandler<ResourceInfoLoadCompletedEventArgs> loadEventHandler =
                            (EventHandler<ResourceInfoLoadCompletedEventArgs>)loadCompletedEventHandler;

                        loadEventHandler(this, new ResourceInfoLoadCompletedEventArgs(resourceInfoCollection.Clone()));
                    }
                }
            }
        }

        /// <summary>
        /// Queues a request or, when one with the same key is already queued, adds the handler to
        /// that one instead. Returns the info passed in either way, which is not the queued object
        /// when a match already existed.
        /// </summary>
        public static ResourceInfoLoadTaskInfo PushRequest(ResourceInfoLoadTaskInfo info, EventHandler<ResourceInfoLoadCompletedEventArgs> loadCompletedHandler)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            string resultFilterKey = info.GetTaskInfoKey();

            ResourceInfoLoadTaskInfo result;
            lock (_resourceLoaderCache)
            {
                // The task queue is guarded by the result cache's lock, as is every access to
                // either dictionary.
                if (_resourceLoadTaskCache.TryGetValue(resultFilterKey, out result))
                {
                    result.LoadEventHandlers.Add(loadCompletedHandler);
                }
                else
                {
                    info.LoadEventHandlers.Add(loadCompletedHandler);
                    _resourceLoadTaskCache.Add(resultFilterKey, info);
                }
            }

            return info;
        }

        /// <summary>
        /// Builds a user-group request from the site URL, group name and flag; with no ListName
        /// set, LoadAllTasks sends it to LoadUserGroup. A null and an empty groupName give the same
        /// key.
        /// </summary>
        public static void PushRequest(string siteUrl, bool includeGroups, string groupName, EventHandler<ResourceInfoLoadCompletedEventArgs> loadCompletedHandler)
        {
            if (siteUrl == null)
            {
                throw new ArgumentNullException("siteUrl");
            }

            ResourceInfoLoadTaskInfo info = new ResourceInfoLoadTaskInfo()
            {
                SiteUrl = siteUrl,
                IncludeGroups = includeGroups,
                GroupName = groupName
            };

            string resultFilterKey = info.GetTaskInfoKey();
            lock (_resourceLoaderCache)
            {
                ResourceInfoLoadTaskInfo taskInfo;
                if (_resourceLoadTaskCache.TryGetValue(resultFilterKey, out taskInfo))
                {
                    taskInfo.LoadEventHandlers.Add(loadCompletedHandler);
                }
                else
                {
                    info.LoadEventHandlers.Add(loadCompletedHandler);
                    _resourceLoadTaskCache.Add(resultFilterKey, info);
                }
            }
        }

        /// <summary>
        /// Cache hits call their handlers at once, with a null sender and while the lock is held;
        /// misses start an asynchronous call whose handlers run later. The queue is emptied at the
        /// end, so each queued request is processed once.
        /// </summary>
        public static void LoadAllTasks()
        {
            string resultFilterKey;
            ResourceInfoCollection resourceInfoCollection;
            ResourceInfoLoader loader;

            lock (_resourceLoaderCache)
            {
                foreach (var taskInfo in _resourceLoadTaskCache.Values)
                {
                    resultFilterKey = taskInfo.GetTaskInfoKey();

                    //load the resoure from cache first.
                    if (_resourceLoaderCache.ContainsKey(resultFilterKey))
                    {
                        resourceInfoCollection = _resourceLoaderCache[resultFilterKey];
                        // Handlers run while the queue is being enumerated, so they must not call
                        // PushRequest here: adding to the dictionary during enumeration makes the
                        // loop throw.
                        foreach(var eventHander in taskInfo.LoadEventHandlers)
                        {
                            eventHander(
                                null, 
                                new ResourceInfoLoadCompletedEventArgs(resourceInfoCollection.Clone()));
                        }
                    }
                    else
                    {
                        // One loader per request, so each TaskInfo stays paired with its own
                        // reply.
                        loader = new ResourceInfoLoader(taskInfo.SiteUrl);
                        foreach (var eventHander in taskInfo.LoadEventHandlers)
                        {
                            loader.LoadCompleted += eventHander;
                        }

                        if (string.IsNullOrEmpty(taskInfo.ListName))
                        {
                            loader.LoadUserGroup(taskInfo);
                        }
                        else
                        {
                            // An exception from Load or LoadUserGroup, such as one from a
                            // malformed QueryText, leaves the loop before Clear, so every queued
                            // request stays queued.
                            loader.Load(taskInfo);
                        }
                    }
                }
                _resourceLoadTaskCache.Clear();
            }
        }

        /// <summary>
        /// Pending requests by key, filled by PushRequest and cleared by LoadAllTasks.
        /// </summary>
        static Dictionary<string, ResourceInfoLoadTaskInfo> _resourceLoadTaskCache = new Dictionary<string, ResourceInfoLoadTaskInfo>();
        /// <summary>
        /// Successful results by key; no code in this class removes entries, so a result stays
        /// cached for later loads.
        /// </summary>
        static Dictionary<string, ResourceInfoCollection> _resourceLoaderCache = new Dictionary<string, ResourceInfoCollection>();
    }
}
