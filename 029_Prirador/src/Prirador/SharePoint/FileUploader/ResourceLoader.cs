/*
 * Batches resource lookups against SharePoint SOAP services and caches their results in memory per
 * request key. Callers queue requests with RegisterLoad or QueueLoad, where requests producing the
 * same key share one entry that collects all their handlers. FlushPending then answers cached keys
 * at once and starts one asynchronous Lists or UserGroup call for each other key. When a call
 * completes, its handler parses the returned XML into a ResourceInfoCollection, stores it in the
 * static cache and hands each subscriber its own clone, with both static tables guarded by a lock
 * on the cache dictionary.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.ServiceModel;
using Prirador.SharePoint.FileUploader.Services.Lists;
using Prirador.SharePoint.ResourceUtilizationView.Services.UserGroup;

namespace Prirador.SharePoint.FileUploader
{
    internal class ResourceLoader
    {
        /// <summary>
        /// Requests waiting for FlushPending, keyed by LoadRequest.GenerateKey; emptied at the end
        /// of every flush.
        /// </summary>
        private static readonly Dictionary<string, LoadRequest> mPending = new Dictionary<string, LoadRequest>();
        /// <summary>
        /// Results by request key, kept for the life of the process; written by the completion
        /// handlers and read by FlushPending. This instance is also the lock object for both
        /// dictionaries.
        /// </summary>
        private static readonly Dictionary<string, ResourceInfoCollection> _Verified = new Dictionary<string, ResourceInfoCollection>();

        /// <summary>
        /// Raised when a SOAP call finishes, including when parsing failed and the collection is
        /// empty or partial.
        /// </summary>
        public event EventHandler<LoadCompletedEventArgs> LoadCompleted;

        private string mSiteUrl;
        public string SiteUrl
        {
            get { return mSiteUrl; }
            set { mSiteUrl = value; }
        }

        /// <summary>
        /// The request served by this loader; LoadListItems and LoadUsers set it, and the
        /// completion handlers read it for column names, filtering and the cache key.
        /// </summary>
        private LoadRequest mRequest;
        public LoadRequest Request
        {
            get { return mRequest; }
            set { mRequest = value; }
        }

        public ResourceLoader(string siteUrl)
        {
            if (siteUrl == null)
                throw new ArgumentNullException("siteUrl");

            this.SiteUrl = siteUrl;
        }

        /// <summary>
        /// Adds the request to the pending table or, when one with the same key is already pending,
        /// adds the handler to that one instead. Returns the passed object in both cases, so the
        /// caller may get back an object other than the one kept in the table.
        /// </summary>
        public static LoadRequest RegisterLoad(LoadRequest info, EventHandler<LoadCompletedEventArgs> handler)
        {
            if (null == info)
                throw new ArgumentNullException("info");

            string key = info.GenerateKey();
            LoadRequest existingInfo;
            lock (_Verified)
            {
                if (mPending.TryGetValue(key, out existingInfo))
                {
                    existingInfo.Handlers.Add(handler);
                }
                else
                {
                    info.Handlers.Add(handler);
                    mPending.Add(key, info);
                }
            }

            return info;
        }

        /// <summary>
        /// Same merge as RegisterLoad for a request built from the arguments: isTask becomes
        /// AllowSP2010Group, which decides whether users flagged as domain groups are kept, and
        /// workflowTemplateId becomes WorkflowAssociationId, which makes LoadUsers query a group
        /// instead of the whole site.
        /// </summary>
        public static void QueueLoad(string siteUrl, bool isTask, string workflowTemplateId, EventHandler<LoadCompletedEventArgs> handler)
        {
            if (siteUrl == null)
                throw new ArgumentNullException("siteUrl");

            LoadRequest info1 = new LoadRequest { SiteUrl = siteUrl, AllowSP2010Group = isTask, WorkflowAssociationId = workflowTemplateId }; ;
            LoadRequest info = info1;

            string key = info.GenerateKey();
            LoadRequest existingInfo;
            lock (_Verified)
            {
                if (mPending.TryGetValue(key, out existingInfo))
                {
                    existingInfo.Handlers.Add(handler);
                }
                else
                {
                    info.Handlers.Add(handler);
                    mPending.Add(key, info);
                }
            }

        }

        /// <summary>
        /// Nothing is loaded until this is called. Cached keys are answered synchronously on the
        /// calling thread while the lock is held, with a null sender; the others start asynchronous
        /// calls. Two flushes of the same uncached key before the first call returns each start a
        /// call, since the cache is filled only on completion.
        /// </summary>
        public static void FlushPending()
        {
            string key;
            ResourceInfoCollection existingGroups;

            // loop through all the thread requests
            lock (_Verified)
            {
                foreach (LoadRequest info in mPending.Values)
                {
                    // check cache
                    key = info.GenerateKey();
                    if (_Verified.ContainsKey(key))
                    {
                        existingGroups = _Verified[key];

                        // do not let the cached group collection be abused (greedy threads)
                        // fire all completion events
                        foreach (EventHandler<LoadCompletedEventArgs> loadCompleted in info.Handlers)
                        {
                            // Each handler gets a separate Clone of the cached collection rather
                            // than the cached instance.
                            loadCompleted(null, new LoadCompletedEventArgs(existingGroups.Clone()));
                        }
                        continue;
                    }

                    // cache miss 
                    var loader = new ResourceLoader(info.SiteUrl);

                    // add completion events
                    foreach (EventHandler<LoadCompletedEventArgs> loadCompleted in info.Handlers)
                    {
                        // Handlers are attached before the call starts so none can miss the
                        // completion.
                        loader.LoadCompleted += loadCompleted;
                    }

                    // load query
                    if (string.IsNullOrEmpty(info.DocumentListGuid))
                    {
                        loader.LoadUsers(info);
                    }
                    else
                    {
                        loader.LoadListItems(info);
                    }
                }

                // Cleared after the loop, not during it, because removing entries while
                // enumerating Values would throw.
                mPending.Clear();
            }
        }

        /// <summary>
        /// Asks for the list's items with only the name column and, if set, the tag column as view
        /// fields. FilterQuery must be one well-formed XML element, since it is parsed and wrapped
        /// in a Query element; when empty, a null query is passed. The row limit is int.MaxValue as
        /// text.
        /// </summary>
        public void LoadListItems(LoadRequest taskInfo)
        {
            if (taskInfo == null)
                throw new ArgumentNullException("taskInfo");

            this.Request = taskInfo;
            Services.Lists.ListsSoapClient client = NewListsSoapClient();
            client.GetListItemsCompleted += new EventHandler<GetListItemsCompletedEventArgs>(GetListItems_OnCompleted);
            List<string> viewFields = new List<string>();
            viewFields.Add(Request.ColumnName);
            if (!string.IsNullOrEmpty(Request.TagColumnName))
            {
                viewFields.Add(Request.TagColumnName);
            }
            XElement queryElement = null;
            if (!string.IsNullOrEmpty(Request.FilterQuery))
            {
                queryElement = new XElement("Query", XElement.Parse(Request.FilterQuery));
            }
            client.GetListItemsAsync(
                Request.DocumentListGuid,
                Request.ViewGuid,
                queryElement,
                new XElement("ViewFields", Generate(viewFields)),
                int.MaxValue.ToString(),
                new XElement("QueryOptions",
                    XElement.Parse("<IncludeMandatoryColumns>FALSE</IncludeMandatoryColumns>"),
                    XElement.Parse("<DateInUtc>FALSE</DateInUtc>"),
                    XElement.Parse("<ViewAttributes Scope='" + ViewScope.RecursiveAll + "' ModerationType='Moderator' />") // ModerationType = None | Moderator 
                ),
                Request.WorkflowTemplateId);
        }

        /// <summary>
        /// An empty WorkflowAssociationId loads every user of the site; otherwise that value is
        /// passed as the group name and only that group's users are loaded.
        /// </summary>
        public void LoadUsers(LoadRequest taskInfo)
        {
            if (taskInfo == null)
                throw new ArgumentNullException("taskInfo");

            this.Request = taskInfo;
            UserGroupSoapClient client = NewUserGroupSoapClient();
            if (string.IsNullOrEmpty(taskInfo.WorkflowAssociationId))
            {
                client.GetUserCollectionFromSiteCompleted += new EventHandler<GetUserCollectionFromSiteCompletedEventArgs>(GetUserCollectionFromSite_OnCompleted);
                client.GetUserCollectionFromSiteAsync();
            }
            else
            {
                client.GetUserCollectionFromGroupCompleted += new EventHandler<GetUserCollectionFromGroupCompletedEventArgs>(GetUserCollectionFromGroup_OnCompleted);
                client.GetUserCollectionFromGroupAsync(taskInfo.WorkflowAssociationId);
            }
        }

        /// <summary>
        /// Builds a client for the site's Lists.asmx endpoint; a URL starting with https switches
        /// the binding to transport security.
        /// </summary>
        private Services.Lists.ListsSoapClient NewListsSoapClient()
        {
            var binding = new BasicHttpBinding();
            if (getIsHttps(this.mSiteUrl) == true)
            {
                binding.Security.Mode = BasicHttpSecurityMode.Transport;
            }
            // for some case the data returned volume is too big.
            binding.MaxReceivedMessageSize = 104857600;
            EndpointAddress address = new EndpointAddress(this.mSiteUrl + "/_vti_bin/Lists.asmx");
            var client = new Prirador.SharePoint.FileUploader.Services.Lists.ListsSoapClient(binding, address);
            return client;
        }

        /// <summary>
        /// Same binding setup as NewListsSoapClient, aimed at the site's UserGroup.asmx endpoint.
        /// </summary>
        private UserGroupSoapClient NewUserGroupSoapClient()
        {
            var binding = new BasicHttpBinding();
            if (getIsHttps(this.mSiteUrl))
            {
                binding.Security.Mode = BasicHttpSecurityMode.Transport;
            }
            // for some case the data returned volume is too big.
            binding.MaxReceivedMessageSize = 104857600;
            EndpointAddress address = new EndpointAddress(this.mSiteUrl + "/_vti_bin/UserGroup.asmx");
            UserGroupSoapClient client = new UserGroupSoapClient(binding, address);
            return client;
        }

        /// <summary>
        /// Case-insensitive prefix test, so an upper-case HTTPS scheme counts too; null or empty
        /// yields false and a plain HTTP binding.
        /// </summary>
        private static bool getIsHttps(string apath)
        {
            if (string.IsNullOrEmpty(apath))
            {
                return false;
            }
            else
            {
                return apath.StartsWith("https", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Turns each name into a FieldRef element with Nullable='TRUE'; for the single name Title
        /// the result is one element &lt;FieldRef Name='Title' Nullable='TRUE' /&gt;. Names are
        /// placed into the markup text, so one containing a single quote or angle bracket makes
        /// XElement.Parse throw.
        /// </summary>
        private static XElement[] Generate(List<string> aviewFields)
        {
            if (null == aviewFields)
                return new XElement[0];

            List<XElement> elements = new List<XElement>();
            foreach (string field in aviewFields)
            {
                elements.Add(XElement.Parse(string.Format("<FieldRef Name='{0}' Nullable='TRUE' />", field)));
            }

            return elements.ToArray();
        }

        /// <summary>
        /// Any exception, including one from e.Result when the call failed, is swallowed; the
        /// finally block still caches and delivers whatever rows were gathered, possibly none, and
        /// that collection then serves later flushes of the same key.
        /// </summary>
        private void GetListItems_OnCompleted(object sender, GetListItemsCompletedEventArgs e)
        {
            // process result
            ResourceInfoCollection groupInfos = new ResourceInfoCollection();
            try
            {
                // Retrieve returned xml
                ListsSoapClient client = (ListsSoapClient)sender;
                XElement result = e.Result;

                // Prefixes for the SOAP, rowset and row namespaces of the Lists response; rows are
                // matched as z:row at any depth.
                var nsResolver = new XmlNamespaceManager(new NameTable());
                nsResolver.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
                nsResolver.AddNamespace("rs", "urn:schemas-microsoft-com:rowset");
                nsResolver.AddNamespace("z", "#RowsetSchema");

                foreach (XElement row in result.XPathSelectElements("//z:row", nsResolver))
                {
                    // Row attributes carry the ows_ prefix. If ows_ID does not parse as an
                    // integer, int.Parse throws and all remaining rows are skipped.
                    var info = new ResourceInfo
                    {
                        ID = int.Parse(XmlUtils.GetString(row, "ows_ID")),
                        Name = XmlUtils.GetString(row, "ows_" + Request.ColumnName)
                    };

                    if (!string.IsNullOrEmpty(Request.TagColumnName))
                    {
                        info.Tag = XmlUtils.GetString(row, "ows_" + Request.TagColumnName);
                    }

                    // Rows with an empty name are dropped.
                    if (!string.IsNullOrEmpty(info.Name))
                    {
                        // Replace removes every occurrence, not only the leading one: string;#Room
                        // A becomes Room A.
                        if (info.Name.StartsWith("string;#")) // bug fix since SPS 2010 SP1
                            info.Name = info.Name.Replace("string;#", "");
                        groupInfos.Add(info);
                    }

                }

                // Only list results are sorted; the user handlers keep the order the service
                // returned.
                groupInfos.Sort();
            }
            catch (Exception)
            {
            }
            finally
            {
                // cache the results
                lock (_Verified)
                {
                    // Same key FlushPending looks up, so the next flush for this request is served
                    // from this entry.
                    string key = this.Request.GenerateKey();
                    _Verified[key] = groupInfos;
                }
                if (this.LoadCompleted != null)
                {
                    // all group info objects have been executed...notify status updates
                    foreach (EventHandler<LoadCompletedEventArgs> handler in LoadCompleted.GetInvocationList())
                    {
                        handler(this, new LoadCompletedEventArgs(groupInfos.Clone()));
                    }
                }
            }
        }

        /// <summary>
        /// Builds the collection from the s:User elements of a group lookup, skipping users with
        /// empty names and, unless AllowSP2010Group is set, users whose IsDomainGroup is exactly
        /// True. Exception handling, caching and delivery match GetListItems_OnCompleted.
        /// </summary>
        private void GetUserCollectionFromGroup_OnCompleted(object sender, GetUserCollectionFromGroupCompletedEventArgs e)
        {
            // process result
            ResourceInfoCollection resources = new ResourceInfoCollection();
            try
            {
                // Retrieve returned xml
                UserGroupSoapClient client = (UserGroupSoapClient)sender;
                XElement result = e.Result;

                var nsResolver = new XmlNamespaceManager(new NameTable());
                nsResolver.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/directory/");

                foreach (XElement row in result.XPathSelectElements("//s:User", nsResolver))
                {
                    string flag = XmlUtils.GetString(row, "IsDomainGroup");
                    // The comparison is case-sensitive, so any other spelling of the flag keeps
                    // the user.
                    if ((flag == "True") && (Request.AllowSP2010Group == false))
                    {
                        continue;
                    }
                    // An ID that is not an integer throws and ends the loop; users already added
                    // are still cached and delivered.
                    var info = new ResourceInfo
                      {
                          ID = int.Parse(XmlUtils.GetString(row, "ID")),
                          Name = XmlUtils.GetString(row, "Name")
                      };

                    if (!string.IsNullOrEmpty(info.Name))
                    {
                        resources.Add(info);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // cache the results
                lock (_Verified)
                {
                    string key = this.Request.GenerateKey();
                    _Verified[key] = resources;
                }
                if (this.LoadCompleted != null)
                {
                    // all group info objects have been executed...notify status updates
                    foreach (EventHandler<LoadCompletedEventArgs> handler in LoadCompleted.GetInvocationList())
                    {
                        handler(this, new LoadCompletedEventArgs(resources.Clone()));
                    }
                }
            }
        }

        /// <summary>
        /// Same parsing, filtering, caching and delivery as GetUserCollectionFromGroup_OnCompleted,
        /// for the site-wide user list.
        /// </summary>
        private void GetUserCollectionFromSite_OnCompleted(object sender, GetUserCollectionFromSiteCompletedEventArgs e)
        {
            // process result
            ResourceInfoCollection resources = new ResourceInfoCollection();
            try
            {
                // Retrieve returned xml
                var client = (UserGroupSoapClient)sender;
                XElement result = e.Result;

                var nsResolver = new XmlNamespaceManager(new NameTable());
                nsResolver.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/directory/");

                foreach (XElement row in result.XPathSelectElements("//s:User", nsResolver))
                {
                    string flag = XmlUtils.GetString(row, "IsDomainGroup");
                    if ((flag == "True") && (Request.AllowSP2010Group == false))
                    {
                        continue;
                    }

                    var info = new ResourceInfo
                    {
                        ID = int.Parse(XmlUtils.GetString(row, "ID")),
                        Name = XmlUtils.GetString(row, "Name")
                    };

                    if (!string.IsNullOrEmpty(info.Name))
                    {
                        resources.Add(info);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // cache the results
                lock (_Verified)
                {
                    string key = this.Request.GenerateKey();
                    _Verified[key] = resources;
                }
                if (this.LoadCompleted != null)
                {
                    // all group info objects have been executed...notify status updates
                    foreach (EventHandler<LoadCompletedEventArgs> handler in LoadCompleted.GetInvocationList())
                    {
                        handler(this, new LoadCompletedEventArgs(resources.Clone()));
                    }
                }
            }
        }
    }
}
