using System;
using System.Linq;
using Prirador.ResourceUtilization.View.Services.Lists;
using Prirador.ResourceUtilization.View.Services.UserGroup;
using System.Collections.Generic;
using System.ServiceModel;
using System.Xml.XPath;
using System.Xml;
using System.Xml.Linq;

namespace Prirador.ResourceUtilization.View
{
    /// <summary>
    /// Class which was loaded  list of resource
    /// </summary>
    internal class ResourceLoader
    {
        /// <summary>
        /// Event which release after list of resource was loaded
        /// </summary>
        public event EventHandler<ResourceInfoCollectionEventArgs> LoadCompleted;

        /// <summary>
        /// Url of site from which data was loaded
        /// </summary>
        private string siteUrl;

        /// <summary>
        /// Url of site from which data was loaded property warpper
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
        /// Info about load task
        /// </summary>
        private LoaderTaskInfo lookupValueLoaderTaskInfo;

        /// <summary>
        /// Lookup value loader task info property wrapper
        /// </summary>
        public LoaderTaskInfo TaskInfo
        {
            get
            {
                return lookupValueLoaderTaskInfo;
            }
            set
            {
                lookupValueLoaderTaskInfo = value;
            }
        }

        /// <summary>
        ///  Lookup data loader
        /// </summary>
        /// <param name="siteUrl">Url of site</param>
        public ResourceLoader(string siteUrl)
        {
            // Check incoming parameters
            if (siteUrl == null)
            {
                // A null URL is rejected, but an empty one is allowed and later produces relative
                // service addresses.
                throw new ArgumentNullException("siteUrl");
            }

            // Save parameters in properites
            this.SiteUrl = siteUrl;
        }

        /// <summary>
        /// Load data from sharepoint list
        /// </summary>
        public void LoadListItems(LoaderTaskInfo taskInfo)
        {
            // Check incoming parameters
            if (taskInfo == null)
            {
                throw new ArgumentNullException("LookupValueLoaderTaskInfo");
            }

            // Save task info in TaskInfo property
            this.TaskInfo = taskInfo;

            // Create and prepare service for list loading
            ListsSoapClient listService = this.CreateListsClient();
            
            // Subscribe on event
            listService.GetListItemsCompleted += new EventHandler<GetListItemsCompletedEventArgs>(OnListItemsLoaded);

            // Create field list
            List<string> fields = new List<string>();
            // The title column is always requested. The tag column is added only when it is named.
            fields.Add(this.TaskInfo.TitleField);

            // If tagField  come add to field list
            if (!string.IsNullOrEmpty(this.TaskInfo.TagField))
            {                
                fields.Add(this.TaskInfo.TagField);
            }
            
            // Create query 
            XElement query = null;
            if (!string.IsNullOrEmpty(this.TaskInfo.Query))
            {
                // The stored query must be a single XML element, which is wrapped in a Query
                // element. Bad XML throws before any request is sent.
                query = new XElement("Query", XElement.Parse(this.TaskInfo.Query));
            }

            // Load list
            listService.GetListItemsAsync(
                this.TaskInfo.ListName,                 // listName
                this.TaskInfo.ViewName,                 // viewName
                query,                                  // query
                new XElement("ViewFields", ResourceLoader.BuildViewFields(fields)),       // viewFields
                int.MaxValue.ToString(),                // rowLimit
                new XElement("QueryOptions",
                XElement.Parse("<IncludeMandatoryColumns>FALSE</IncludeMandatoryColumns>"),
                XElement.Parse("<DateInUtc>FALSE</DateInUtc>"),
                XElement.Parse("<ViewAttributes Scope=" + "'"  + ViewScope.RecursiveAll + "'"
                    + " ModerationType='Moderator' />")),                // queryOptions
                this.TaskInfo.ItemType                  // userState
            );
        }

        /// <summary>
        /// Loads user or sharepoint domain groups
        /// </summary>
        public void LoadUserGroups(LoaderTaskInfo taskInfo)
        {
            // Check incoming parameters
            if (taskInfo == null)
            {
                throw new ArgumentNullException("LookupValueLoaderTaskInfo");
            }

            // Save task info in TaskInfo property
            this.TaskInfo = taskInfo;

            // Create proxy for loading groups
            UserGroupSoapClient groupService = this.CreateUserGroupClient();
            
            // If nessery load users from whole site (not only from group)
            if (string.IsNullOrEmpty(taskInfo.GroupName))
            {
                // Subscribe on event GetUserCollectionFromSiteCompleted
                groupService.GetUserCollectionFromSiteCompleted 
                    += new EventHandler<GetUserCollectionFromSiteCompletedEventArgs>(OnSiteUsersLoaded);
                
                // Start load groupusers  from whole site
                groupService.GetUserCollectionFromSiteAsync();
            }
            // Load users only from group
            else
            {
                // Subscribe on event GetUserCollectionFromGroupCompleted
                groupService.GetUserCollectionFromGroupCompleted 
                    += new EventHandler<GetUserCollectionFromGroupCompletedEventArgs>(OnGroupUsersLoaded);

                // Start load groupusers only from group
                groupService.GetUserCollectionFromGroupAsync(taskInfo.GroupName);    
            }
        }

        /// <summary>
        /// Create and prepare service for list loading
        /// </summary>
        /// <returns>List service insance</returns>
        private ListsSoapClient CreateListsClient()
        {
            // Prepare list service
            BasicHttpBinding serviceBinding = new BasicHttpBinding();
            
            // Check need ssl support
            if (IsSecureUrl(this.SiteUrl))
            {
                // Transport security is turned on only for https addresses, so a plain http site
                // uses no transport security.
                serviceBinding.Security.Mode = BasicHttpSecurityMode.Transport;
            }

            // Set maximum prop
            serviceBinding.MaxReceivedMessageSize = 104857600;
            
            // Create service endpoint adress
            EndpointAddress serviceAddress = 
                new EndpointAddress(
                    this.SiteUrl + "/_vti_bin/Lists.asmx");
            
            // Create proxy
            ListsSoapClient listService = 
                new ListsSoapClient(serviceBinding, serviceAddress);

            // Return service
            return listService;
        }

        /// <summary>
        /// Create and prepare service for group loading
        /// </summary>
        /// <returns>Service inscance</returns>
        private UserGroupSoapClient CreateUserGroupClient()
        {
            // A new proxy is made for each load, and nothing here closes it.
            BasicHttpBinding basicHttpBinding = new BasicHttpBinding();
            
            // Check need ssl support
            if (IsSecureUrl(this.SiteUrl))
            {
                basicHttpBinding.Security.Mode = BasicHttpSecurityMode.Transport;
            }

            // Large group or user responses need a higher message size limit than the default. The
            // limit here is 104857600 bytes, which is 100 MB.
            basicHttpBinding.MaxReceivedMessageSize = 104857600;
            
            // Create service endpoint adress
            EndpointAddress endpointAddress = 
                new EndpointAddress(
                    this.SiteUrl + "/_vti_bin/UserGroup.asmx");

            UserGroupSoapClient userGroupClient = 
                new UserGroupSoapClient(basicHttpBinding, endpointAddress);

            return userGroupClient;
        }
        
        /// <summary>
        /// Check url on support ssl
        /// </summary>
        /// <param name="url">Url for checking</param>
        /// <returns>Support or not</returns>
        private static bool IsSecureUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }

            return url.StartsWith("https", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Prepare array of XELement for serve as list fields
        /// </summary>
        /// <param name="fields">List of field name</param>
        /// <returns>Array with fields spesification</returns>
        private static XElement[] BuildViewFields(List<string> fields)
        {
            // Check list
            if (fields == null)
            {
                return new XElement[] { };
            }

            // Separe list on array of XELement
            List<XElement> result = new List<XElement>();
            foreach (var item in fields)
            {
                // The field name is inserted as it stands. A name containing a quote makes the
                // parse throw.
                result.Add(XElement.Parse(string.Format("<FieldRef Name='{0}' Nullable='TRUE' />", item)));
            }

            return result.ToArray();
        }

        /// <summary>
        /// Event hadler for analys list of resource and save it in local store
        /// </summary>
        /// <param name="sender">Proxy for list service</param>
        /// <param name="e">Event args - resource list in XML</param>
        private void OnListItemsLoaded(object sender, GetListItemsCompletedEventArgs e)
        {
            // Create collection of resource
            ResourceInfoCollection resourceList = new ResourceInfoCollection();
            bool loadFailed = false;

            // Any failure while parsing leaves an empty list. That list is sent to the handlers
            // but not cached.
            try
            {
                // Ignore sender
                ListsSoapClient service = (ListsSoapClient)sender;

                // Get result
                XElement result = e.Result;

                XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
                ns.AddNamespace("s", @"http://schemas.microsoft.com/sharepoint/soap/");
                ns.AddNamespace("rs", @"urn:schemas-microsoft-com:rowset");
                // The rowset prefixes used by the Lists service response, needed for the //z:row
                // XPath.
                ns.AddNamespace("z", @"#RowsetSchema");

                foreach (XElement node in result.XPathSelectElements("//z:row", ns))
                {
                    // Create new object of resource
                    ResourceInfo resourceItem = new ResourceInfo();
                    // A missing or non-numeric ows_ID throws, which stops the loop with whatever
                    // rows were already collected.
                    resourceItem.ID = int.Parse(ListRowReader.GetValue(node, @"ows_ID"));
                    resourceItem.Name = ListRowReader.GetValue(node, "ows_" + this.TaskInfo.TitleField);
                    
                    // Analis data
                    ResourceInfo item = resourceItem;
                    // Typed lookup values come as "type;#value". For example, "float;#12" becomes
                    // "12".
                    if (item.Name.StartsWith("string;#"))
                    {
                        item.Name = item.Name.Substring("string;#".Length);
                    }

                    if (item.Name.StartsWith("float;#"))
                    {
                        item.Name = item.Name.Substring("float;#".Length);
                    }

                    if (!string.IsNullOrEmpty(this.TaskInfo.TagField))
                    {
                        item.Tag = ListRowReader.GetValue(node, "ows_" + this.TaskInfo.TagField);
                    }

                    // Rows with an empty name are skipped and never reach the result.
                    if (!string.IsNullOrEmpty(item.Name))
                    {
                        resourceList.Add(item);
                    }
                }

                // The list is sorted by ResourceInfo's own ordering. The group and site loaders do
                // not sort.
                resourceList.Sort();
            }
            catch (Exception)
            {
                loadFailed = true;
                resourceList = new ResourceInfoCollection();
            }

            // Add in local store 
            lock (resultCache)
            {
                // The cache key is rebuilt from the task info, so changing TaskInfo before the
                // reply arrives stores the result under a different key.
                string hash = this.TaskInfo.GetCacheKey();
                if (!loadFailed)
                {
                    resultCache[hash] = resourceList;
                }
            }

            // Release event
            if (LoadCompleted != null)
            {
                // Call eventhandlers method
                foreach (var item in LoadCompleted.GetInvocationList())
                {
                    // Save item in local variable
                    var eventMethod = (EventHandler<ResourceInfoCollectionEventArgs>)item;

                    // Call item
                    eventMethod(this, new ResourceInfoCollectionEventArgs(resourceList.Clone()));
                }
            }
        }

        /// <summary>
        /// Event handler for from group service
        /// </summary>
        private void OnGroupUsersLoaded(object sender, GetUserCollectionFromGroupCompletedEventArgs e)
        {
            // Create result resource collection
            ResourceInfoCollection resourceList = new ResourceInfoCollection();
            bool loadFailed = false;
            try
            {
                // Skip sender parameter
                UserGroupSoapClient groupClient = (UserGroupSoapClient)sender;

                // Get result
                XElement result = e.Result;
                
                XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
                ns.AddNamespace("s", @"http://schemas.microsoft.com/sharepoint/soap/directory/");
                
                // The directory namespace differs from the Lists namespace, so the User elements
                // need their own prefix.
                foreach (XElement node in result.XPathSelectElements("//s:User", ns))
                {
                    // Domain groups are included only when ShowDomainGroups is set. Users are
                    // always included.
                    string isGroup = ListRowReader.GetValue(node, "IsDomainGroup");
                    
                    // If need return ony users
                    if (isGroup != "True" || this.TaskInfo.ShowDomainGroups)
                    {
                        //Create new ResourceItem
                        ResourceInfo resourceItem = new ResourceInfo();
                        resourceItem.ID = int.Parse(ListRowReader.GetValue(node, "ID"));
                        resourceItem.Name = ListRowReader.GetValue(node, "Name");

                        ResourceInfo item = resourceItem;
                        
                        // Check name of resource
                        if (!string.IsNullOrEmpty(item.Name))
                        {
                            resourceList.Add(item);
                        }
                    }
                }
            }
            catch (Exception)
            {
                loadFailed = true;
                resourceList = new ResourceInfoCollection();
            }

            // Save in local store  
            lock (resultCache)
            {
                // add in store
                string hash = this.TaskInfo.GetCacheKey();
                if (!loadFailed)
                {
                    resultCache[hash] = resourceList;
                }
            }

            // Release Load complete event
            if (LoadCompleted != null)
            {
                // Call event handlers method
                foreach (var item in LoadCompleted.GetInvocationList())
                {
                    var eventMethod = (EventHandler<ResourceInfoCollectionEventArgs>)item;
                    eventMethod(this, new ResourceInfoCollectionEventArgs(resourceList.Clone()));
                }
            }
        }

        /// <summary>
        /// Event handler for from site service
        /// </summary>
        private void OnSiteUsersLoaded(object sender, GetUserCollectionFromSiteCompletedEventArgs e)
        {
            // Create result resource collection
            ResourceInfoCollection resourceList = new ResourceInfoCollection();
            bool loadFailed = false;
            try
            {
                // Skip sender parameter
                UserGroupSoapClient groupClient = (UserGroupSoapClient)sender;

                // Get result
                XElement result = e.Result;
                
                XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
                ns.AddNamespace("s", @"http://schemas.microsoft.com/sharepoint/soap/directory/");
                
                // The same parsing as for group members: users always, domain groups only on
                // request, and no sort.
                foreach (XElement node in result.XPathSelectElements("//s:User", ns))
                {
                    string isGroup = ListRowReader.GetValue(node, "IsDomainGroup");
                    
                    // If need return ony users
                    if (isGroup != "True" || this.TaskInfo.ShowDomainGroups)
                    {
                        //Create new ResourceItem
                        ResourceInfo resourceItem = new ResourceInfo();
                        resourceItem.ID = int.Parse(ListRowReader.GetValue(node, "ID"));
                        resourceItem.Name = ListRowReader.GetValue(node, "Name");

                        ResourceInfo item = resourceItem;
                        
                        // Check name of resource
                        if (!string.IsNullOrEmpty(item.Name))
                        {
                            resourceList.Add(item);
                        }
                    }
                }
            }
            catch (Exception)
            {
                loadFailed = true;
                resourceList = new ResourceInfoCollection();
            }

            // Save in local store  
            lock (resultCache)
            {
                // add in store
                string hash = this.TaskInfo.GetCacheKey();
                if (!loadFailed)
                {
                    resultCache[hash] = resourceList;
                }
            }

            // Release Load complete event
            if (LoadCompleted != null)
            {
                // Call event handlers method
                foreach (var item in LoadCompleted.GetInvocationList())
                {
                    var eventMethod = (EventHandler<ResourceInfoCollectionEventArgs>)item;
                    eventMethod(this, new ResourceInfoCollectionEventArgs(resourceList.Clone()));
                }
            }
        }

        /// <summary>
        /// Local task store
        /// </summary>
        private static Dictionary<string, LoaderTaskInfo> waiterPool = new Dictionary<string, LoaderTaskInfo>();
        
        /// <summary>
        /// Local data store
        /// </summary>
        private static Dictionary<string, ResourceInfoCollection> resultCache =
            new Dictionary<string, ResourceInfoCollection>();

        /// <summary>
        /// Add task for loading 
        /// </summary>
        /// <param name="info">Data for loader</param>
        /// <param name="callback">Callback method</param>
        public static LoaderTaskInfo AddLoadCallback(LoaderTaskInfo info, EventHandler<ResourceInfoCollectionEventArgs> callback)
        {
            // Check parameters
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            // Calculate hash
            string hash = info.GetCacheKey();

            // Check request for loading is dublicating another request
            lock (resultCache)
            {
                LoaderTaskInfo lvlti;
                // Callbacks for a key that is already pending are added to the first task. The new
                // info is not stored, but it is still returned.
                if (waiterPool.TryGetValue(hash, out lvlti))
                {
                    // Add to waiter
                    lvlti.Callbacks.Add(callback);
                }
                else
                {
                    // Add method to info
                    info.Callbacks.Add(callback);

                    // Add task to store
                    waiterPool.Add(hash, info);
                }
            }

            // Returns the caller's own info even when its callback was added to an existing task.
            return info;
        }

        /// <summary>
        /// Add task for loading from/member group
        /// </summary>
        /// <param name="siteUrl">Url of list site</param>
        /// <param name="showDomainGroups">Return domain groups along with users</param>
        /// <param name="groupName">Name of members group</param>
        /// <param name="callback">Callback method</param>
        public static void RequestLoad(string siteUrl, bool showDomainGroups, string groupName, EventHandler<ResourceInfoCollectionEventArgs> callback)
        {
            // Check input parameter
            if (siteUrl == null)
            {
                throw new ArgumentNullException("siteUrl");
            }

            // Group loads leave ListName empty, which sends FlushPending down the user-group path.
            LoaderTaskInfo taskInfo = new LoaderTaskInfo() { SiteUrl = siteUrl, ShowDomainGroups = showDomainGroups, GroupName = groupName };

            string hash = taskInfo.GetCacheKey();

            // Check request for loading is dublicating another request
            lock (resultCache)
            {
                LoaderTaskInfo lvlti;
                if (waiterPool.TryGetValue(hash, out lvlti))
                {
                    // Add to waiter
                    lvlti.Callbacks.Add(callback);
                }
                else
                {

                    // Add method to info
                    taskInfo.Callbacks.Add(callback);

                    // Add task to store
                    waiterPool.Add(hash, taskInfo);
                }
            }            
        }

        /// <summary>
        /// Loads all data for loading pool
        /// </summary>
        public static void FlushPending()
        {
            // The whole flush runs under the cache lock, so requests added meanwhile wait for the
            // next flush.
            lock (resultCache)
            {
                // Go throw waiter in order
                foreach (var waiter in waiterPool.Values.ToList())
                {
                    // Calculate hash
                    string key = waiter.GetCacheKey();
                    waiterPool.Remove(key);

                    // Check data is already loaded
                    if (resultCache.ContainsKey(key))
                    {
                        // get loaded data
                        ResourceInfoCollection data = resultCache[key];
                        foreach (var item in waiter.Callbacks)
                        {
                            // Cached hits run their callbacks at once, with a null sender and a
                            // clone each.
                            item(null, new ResourceInfoCollectionEventArgs(data.Clone()));
                        }
                    }
                    else
                    {
                        // Create instance of resource loader
                        ResourceLoader lvl = new ResourceLoader(waiter.SiteUrl);

                        // Subscrabe with event 
                        foreach (var item in waiter.Callbacks)
                        {
                            // A loader instance is made per task and lives only through its event
                            // subscriptions until the reply arrives.
                            lvl.LoadCompleted += item;
                        }

                        // if there is no list name load users, else load list items
                        if (string.IsNullOrEmpty(waiter.ListName))
                        {
                            lvl.LoadUserGroups(waiter);
                        }
                        else
                        {
                            lvl.LoadListItems(waiter);
                        }
                    }
                }

                // clear loaded waiters
                waiterPool.Clear();
            }
        }
    }
}
