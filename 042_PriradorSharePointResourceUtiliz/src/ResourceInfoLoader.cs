/*
 * Loads lists of people or list items from a SharePoint site through its SOAP services and shares
 * each result among callers that ask for the same key. Callers queue a ResourceKey and a handler
 * with Subscribe or RequestResources. ProcessPendingRequests then drains that queue, answering
 * cached keys at once and starting one loader for each uncached key. A loader builds a Lists or
 * UserGroup client for the site and sends an asynchronous request. Its completion handler parses
 * the XML reply into a ResourceInfoCollection, caches the collection when parsing succeeds and
 * gives each handler a Clone of it. Both static dictionaries are guarded by a lock on the cache
 * dictionary.
 */
namespace Prirador.SharePoint.ResourceUtilizationView {
	using System;
	using System.Collections.Generic;
	using System.ServiceModel;
	using System.Xml;
	using System.Xml.Linq;
	using System.Xml.XPath;
	using Prirador.SharePoint.FileUploader.Services.Lists;
	using Prirador.SharePoint.ResourceUtilizationView.Services.UserGroup;

	internal class ResourceInfoLoader
	{
		/// <summary>
		/// Queue of pending requests: one ResourceKey for each BuildKey string, holding every
		/// handler that waits on that key until ProcessPendingRequests drains it.
		/// </summary>
		private static Dictionary<string, ResourceKey> _infoDictionary = new Dictionary<string, ResourceKey>();
		/// <summary>
		/// Results cache keyed by BuildKey string. Only successful loads are written, nothing here
		/// removes them, and this object is also the lock for both dictionaries.
		/// </summary>
		private static Dictionary<string, ResourceInfoCollection> _res = new Dictionary<string, ResourceInfoCollection>();
		private string _siteUrl;
		/// <summary>
		/// Set by each Load call and read again in the completion handler for field names, IsActive
		/// and the cache key. One instance should therefore run one load at a time, or the earlier
		/// reply is filed under the later key.
		/// </summary>
		private ResourceKey _taskInfo;
		public string SiteUrl
		{
			get
			{
				return _siteUrl;
			}
			set
			{
				_siteUrl = value;
			}
		}
		public ResourceKey CurrentTask
		{
			get
			{
				return _taskInfo;
			}
			set
			{
				_taskInfo = value;
			}
		}
		/// <summary>
		/// Raised from the service completion callback, once for each attached handler, each time
		/// with its own Clone of the result.
		/// </summary>
		public event EventHandler<LoadCompletedEventArgs> LoadCompleted;
		public ResourceInfoLoader(string siteUrl)
		{
			if (siteUrl == null)
			{
				throw new ArgumentNullException("siteUrl");
			}
			this._siteUrl = siteUrl;
		}
		public void LoadUserGroups(ResourceKey info)
		{
			if (info == null)
			{
				throw new ArgumentNullException("LookupValueLoaderTaskInfo");
			}
			this._taskInfo = info;
			UserGroupSoapClient client = this.InstantiateUserGroupClient();
			// A null or empty group name asks for every user of the site; otherwise only the
			// members of the named group are requested.
			if (string.IsNullOrEmpty(info.KeyPartEight))
			{
				client.GetUserCollectionFromSiteCompleted += new EventHandler<GetUserCollectionFromSiteCompletedEventArgs>(this.client_GetUserCollectionFromSiteCompleted);
				client.GetUserCollectionFromSiteAsync();
			}
			else
			{
				client.GetUserCollectionFromGroupCompleted += new EventHandler<GetUserCollectionFromGroupCompletedEventArgs>(this.client_GetUserCollectionFromGroupCompleted);
				client.GetUserCollectionFromGroupAsync(info.KeyPartEight);
			}
		}
		public void LoadListItems(ResourceKey info)
		{
			if (info == null)
			{
				throw new ArgumentNullException("LookupValueLoaderTaskInfo");
			}
			this._taskInfo = info;
			ListsSoapClient client = this.InstantiateListsClient();
			client.GetListItemsCompleted += new EventHandler<GetListItemsCompletedEventArgs>(this.client_GetListItemsCompleted);
			// These field names must match what client_GetListItemsCompleted reads back as "ows_"
			// plus the same name: KeyPartFour for the display name and, when set, KeyPartSeven for
			// the tag.
			List<string> viewFields = new List<string> { info.KeyPartFour };
			if (!string.IsNullOrEmpty(info.KeyPartSeven))
			{
				viewFields.Add(info.KeyPartSeven);
			}
			XElement element = null;
			// KeyPartSix must hold one well-formed XML element, which is then wrapped in Query.
			// Malformed text makes Parse throw XmlException here, before any request is sent.
			if (!string.IsNullOrEmpty(info.KeyPartSix))
			{
				element = new XElement("Query", XElement.Parse(info.KeyPartSix));
			}
			// Arguments follow the GetListItems order: list, view, query, view fields, row limit,
			// query options and web ID. The row limit is int.MaxValue written as "2147483647", so
			// rows are not capped, and the RecursiveAll scope also returns items inside folders.
			client.GetListItemsAsync(info.KeyPartThree, info.KeyPartFive, element, new XElement("ViewFields", CreateViewFields(viewFields)), 0x7fffffff.ToString(), new XElement("QueryOptions", new object[] { XElement.Parse("<IncludeMandatoryColumns>FALSE</IncludeMandatoryColumns>"), XElement.Parse("<DateInUtc>FALSE</DateInUtc>"), XElement.Parse("<ViewAttributes Scope='" + ViewScope.RecursiveAll + "' ModerationType='Moderator' />") }), info.KeyPartTwo);
		}
		/// <summary>
		/// Both client factories use BasicHttpBinding, switch to transport security for https URLs
		/// and raise the reply limit to 0x6400000 bytes. That is 104,857,600 bytes (100 MiB), well
		/// above the WCF default of 65,536 bytes.
		/// </summary>
		private ListsSoapClient InstantiateListsClient()
		{
			BasicHttpBinding binding = new BasicHttpBinding();
			if (IsHttps(this._siteUrl))
			{
				binding.Security.Mode = BasicHttpSecurityMode.Transport;
			}
			binding.MaxReceivedMessageSize = 0x6400000L;
			EndpointAddress remoteAddress = new EndpointAddress(this._siteUrl + "/_vti_bin/Lists.asmx");
			return new ListsSoapClient(binding, remoteAddress);
		}
		private UserGroupSoapClient InstantiateUserGroupClient()
		{
			BasicHttpBinding binding = new BasicHttpBinding();
			if (IsHttps(this._siteUrl))
			{
				binding.Security.Mode = BasicHttpSecurityMode.Transport;
			}
			binding.MaxReceivedMessageSize = 0x6400000L;
			EndpointAddress remoteAddress = new EndpointAddress(this._siteUrl + "/_vti_bin/UserGroup.asmx");
			return new UserGroupSoapClient(binding, remoteAddress);
		}
		private static bool IsHttps(string url)
		{
			return ((!string.IsNullOrEmpty(url) && url.StartsWith("https", StringComparison.InvariantCultureIgnoreCase)));
		}
		/// <summary>
		/// Turns each name into a FieldRef element, so "Title" becomes &lt;FieldRef Name='Title'
		/// Nullable='TRUE' /&gt;. A null list gives no elements, and a name containing an
		/// apostrophe breaks the XML and makes Parse throw.
		/// </summary>
		private static XElement[] CreateViewFields(List<string> fieldRefNames)
		{
			if (fieldRefNames == null)
			{
				return new XElement[0];
			}
			List<XElement> elements = new List<XElement>();
			foreach (string fieldRefName in fieldRefNames)
			{
				elements.Add(XElement.Parse(string.Format("<FieldRef Name='{0}' Nullable='TRUE' />", fieldRefName)));
			}
			return elements.ToArray();
		}
		private void client_GetListItemsCompleted(object sender, GetListItemsCompletedEventArgs e)
		{
			// Any failure, whether a faulted call, a missing attribute or a non-numeric ID, is
			// swallowed and leaves an empty collection. That collection is delivered but not
			// cached, so subscribers are always called back.
			ResourceInfoCollection result = new ResourceInfoCollection();
			bool failed = false;
			try
			{
				ListsSoapClient client = (ListsSoapClient) sender;
				XElement element = e.Result;
				XmlNamespaceManager ngmgr = new XmlNamespaceManager(new NameTable());
				ngmgr.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
				ngmgr.AddNamespace("rs", "urn:schemas-microsoft-com:rowset");
				ngmgr.AddNamespace("z", "#RowsetSchema");
				// Each returned item is a z:row element; the z prefix must map to "#RowsetSchema",
				// as registered above, for the XPath to match.
				foreach (XElement user in element.XPathSelectElements("//z:row", ngmgr))
				{
					ResourceInfo item = new ResourceInfo();
					item.ID = int.Parse(XmlFieldReader.GetString(user, "ows_ID"));
					item.Name = XmlFieldReader.GetString(user, "ows_" + this._taskInfo.KeyPartFour);
					// A leading "string;#" and then a leading "float;#" are cut off in turn, so
					// "float;#3.5" becomes "3.5".
					if (item.Name.StartsWith("string;#"))
					{
						item.Name = item.Name.Substring("string;#".Length);
					}
					if (item.Name.StartsWith("float;#"))
					{
						item.Name = item.Name.Substring("float;#".Length);
					}
					if (!string.IsNullOrEmpty(this._taskInfo.KeyPartSeven))
					{
						item.Tag = XmlFieldReader.GetString(user, "ows_" + this._taskInfo.KeyPartSeven);
					}
					// Rows whose name is empty after stripping, such as a bare "string;#", are
					// left out.
					if (!string.IsNullOrEmpty(item.Name))
					{
						result.Add(item);
					}
				}
				// Only list-item results are sorted, using the collection's own ordering; user
				// results keep the order the service returned.
				result.Sort();
			}
			catch (Exception)
			{
				failed = true;
				result = new ResourceInfoCollection();
			}
			// Uses the same lock as the queue methods, so ProcessPendingRequests never reads the
			// cache while it is being written.
			lock (_res)
			{
				string infoKey = this._taskInfo.BuildKey();
				// Stores the result before notifying, so a later ProcessPendingRequests for the
				// same key is answered from the cache without another request. A failed load is
				// not stored.
				if (!failed)
					_res[infoKey] = result;
			}
			if (this.LoadCompleted != null)
			{
				// Calls each handler separately so it gets its own Clone instead of one shared
				// argument object. A handler that throws stops the handlers after it.
				Delegate[] invocationList = this.LoadCompleted.GetInvocationList();
				for (int i = 0; i < invocationList.Length; i++)
				{
					EventHandler<LoadCompletedEventArgs> handler = (EventHandler<LoadCompletedEventArgs>)invocationList[i];
					handler(this, new LoadCompletedEventArgs(result.Clone()));
				}
			}
		}
		private void client_GetUserCollectionFromGroupCompleted(object sender, GetUserCollectionFromGroupCompletedEventArgs e)
		{
			ResourceInfoCollection result = new ResourceInfoCollection();
			bool failed = false;
			try
			{
				UserGroupSoapClient client = (UserGroupSoapClient) sender;
				XElement element = e.Result;
				XmlNamespaceManager ngmgr = new XmlNamespaceManager(new NameTable());
				ngmgr.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/directory/");
				foreach (XElement user in element.XPathSelectElements("//s:User", ngmgr))
				{
					// IsDomainGroup is compared exactly with "True". Such entries are kept only
					// when IsActive is set, which RequestResources fills from showDomainGroups,
					// while entries with any other value pass.
					string isDomainGroupAttribute = XmlFieldReader.GetString(user, "IsDomainGroup");
					if ((isDomainGroupAttribute != "True") || this._taskInfo.IsActive)
					{
						ResourceInfo item = new ResourceInfo();
						item.ID = int.Parse(XmlFieldReader.GetString(user, "ID"));
						item.Name = XmlFieldReader.GetString(user, "Name");
						if (!string.IsNullOrEmpty(item.Name))
						{
							result.Add(item);
						}
					}
				}
			}
			catch (Exception)
			{
				failed = true;
				result = new ResourceInfoCollection();
			}
			lock (_res)
			{
				string infoKey = this._taskInfo.BuildKey();
				if (!failed)
					_res[infoKey] = result;
			}
			if (this.LoadCompleted != null)
			{
				Delegate[] invocationList = this.LoadCompleted.GetInvocationList();
				for (int i = 0; i < invocationList.Length; i++)
				{
					EventHandler<LoadCompletedEventArgs> handler = (EventHandler<LoadCompletedEventArgs>)invocationList[i];
					handler(this, new LoadCompletedEventArgs(result.Clone()));
				}
			}
		}
		/// <summary>
		/// Parses the reply the same way as the group handler; only the event argument type
		/// differs.
		/// </summary>
		private void client_GetUserCollectionFromSiteCompleted(object sender, GetUserCollectionFromSiteCompletedEventArgs e)
		{
			ResourceInfoCollection result = new ResourceInfoCollection();
			bool failed = false;
			try
			{
				UserGroupSoapClient client = (UserGroupSoapClient) sender;
				XElement element = e.Result;
				XmlNamespaceManager ngmgr = new XmlNamespaceManager(new NameTable());
				ngmgr.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/directory/");
				foreach (XElement user in element.XPathSelectElements("//s:User", ngmgr))
				{
					string isDomainGroupAttribute = XmlFieldReader.GetString(user, "IsDomainGroup");
					if ((isDomainGroupAttribute != "True") || this._taskInfo.IsActive)
					{
						ResourceInfo item = new ResourceInfo();
						item.ID = int.Parse(XmlFieldReader.GetString(user, "ID"));
						item.Name = XmlFieldReader.GetString(user, "Name");
						if (!string.IsNullOrEmpty(item.Name))
						{
							result.Add(item);
						}
					}
				}
			}
			catch (Exception)
			{
				failed = true;
				result = new ResourceInfoCollection();
			}
			lock (_res)
			{
				string infoKey = this._taskInfo.BuildKey();
				if (!failed)
					_res[infoKey] = result;
			}
			if (this.LoadCompleted != null)
			{
				Delegate[] invocationList = this.LoadCompleted.GetInvocationList();
				for (int i = 0; i < invocationList.Length; i++)
				{
					EventHandler<LoadCompletedEventArgs> handler = (EventHandler<LoadCompletedEventArgs>)invocationList[i];
					handler(this, new LoadCompletedEventArgs(result.Clone()));
				}
			}
		}
		/// <summary>
		/// Queues a handler for the key of info and loads nothing. If that key is already queued,
		/// the handler joins the queued ResourceKey, and the returned object is the caller's own
		/// info, which then does not hold the handler.
		/// </summary>
		public static ResourceKey Subscribe(ResourceKey info, EventHandler<LoadCompletedEventArgs> handler)
		{
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}
			// Requests whose BuildKey strings are equal share one queue entry, one load and one
			// cache slot.
			string key = info.BuildKey();
			ResourceKey existInfo = null;
			lock (_res)
			{
				if (_infoDictionary.TryGetValue(key, out existInfo))
				{
					existInfo.ChangeHandlers.Add(handler);
				}
				else
				{
					info.ChangeHandlers.Add(handler);
					_infoDictionary.Add(key, info);
				}
			}
			return info;
		}
		/// <summary>
		/// Queues a user lookup. With no list name in KeyPartThree, ProcessPendingRequests sends it
		/// to LoadUserGroups, which asks for the named group or, when userGroupName is empty, the
		/// whole site.
		/// </summary>
		public static void RequestResources(string siteUrl, bool showDomainGroups, string userGroupName, EventHandler<LoadCompletedEventArgs> handler)
		{
			if (siteUrl == null)
			{
				throw new ArgumentNullException("siteUrl");
			}
			ResourceKey info = new ResourceKey {
				KeyPartOne = siteUrl,
				IsActive = showDomainGroups,
				KeyPartEight = userGroupName
			};
			string key = info.BuildKey();
			ResourceKey existInfo = null;
			lock (_res)
			{
				if (_infoDictionary.TryGetValue(key, out existInfo))
				{
					existInfo.ChangeHandlers.Add(handler);
				}
				else
				{
					info.ChangeHandlers.Add(handler);
					_infoDictionary.Add(key, info);
				}
			}
		}
		/// <summary>
		/// Drains the queue under the lock. Cached keys are answered at once on this thread with a
		/// null sender. Other keys get a new loader whose handlers run later from the service
		/// callback, with the loader as sender.
		/// </summary>
		public static void ProcessPendingRequests()
		{
			lock (_res)
			{
				string key;
				ResourceInfoCollection coll;
				ResourceInfoLoader loader;
				// Iterates over a copy because entries are removed inside the loop, and
				// enumerating the dictionary itself would then throw.
				foreach (ResourceKey info in new List<ResourceKey>(_infoDictionary.Values))
				{
					key = info.BuildKey();
					// Taken out before its load starts, so a load that throws is neither sent again
					// nor left to block the next drain.
					_infoDictionary.Remove(key);
					if (_res.ContainsKey(key))
					{
						coll = _res[key];
						foreach (EventHandler<LoadCompletedEventArgs> handler in info.ChangeHandlers)
						{
							handler(null, new LoadCompletedEventArgs(coll.Clone()));
						}
					}
					else
					{
						loader = new ResourceInfoLoader(info.KeyPartOne);
						foreach (EventHandler<LoadCompletedEventArgs> handler in info.ChangeHandlers)
						{
							loader.LoadCompleted += handler;
						}
						// A key with a list name in KeyPartThree loads list items; a key without
						// one loads users.
						if (string.IsNullOrEmpty(info.KeyPartThree))
						{
							loader.LoadUserGroups(info);
						}
						else
						{
							loader.LoadListItems(info);
						}
					}
				}
				// Also drops anything queued during the loop, for example by a handler above that
				// called Subscribe on this same thread.
				_infoDictionary.Clear();
			}
		}
	}
}
