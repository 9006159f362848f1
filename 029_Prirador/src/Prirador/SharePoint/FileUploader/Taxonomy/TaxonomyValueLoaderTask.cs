/*
 * Loads a term tree from the SharePoint taxonomy JSON service, shares one load among all callers
 * asking with the same key, and caches the finished tree as JSON. GetTermDataAsync only queues a
 * callback under the key from TaxonomyValueLoaderTaskInfo.GetKey; nothing is fetched until
 * LoadTasks runs, which answers cached keys at once and starts a loader for the rest. DoLoadTask
 * requests the first level, and LoadData adds each reply's terms to the tree, starting one more
 * request per term with children when Recursive is set. TaskCount tracks outstanding child
 * requests; at zero the tree is serialized, cached and handed to the queued callbacks.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Windows;

using Microsoft.SharePoint.Taxonomy.WebServices;

using Prirador.SharePoint.FileUploader.Taxonomy;

namespace Prirador.SharePoint.FileUploader.Taxonomy
{
	class TaxonomyValueLoaderTask
	{
        #region Fields
		private TaxonomyValueLoaderTaskInfo _taxonomyValueLoaderTaskInfo;
		private int _taskCount;
		private List<TermNode> _termTree;
		/// <summary>
		/// Set when any reply handled by this loader fails; it keeps the finished tree out of the
		/// cache.
		/// </summary>
		private bool _loadFailed;
		/// <summary>
		/// Pending requests by key; both static dictionaries are guarded by locking _taskResults.
		/// </summary>
		private static Dictionary<string, TaxonomyValueLoaderTaskInfo> _taskInfos = new Dictionary<string, TaxonomyValueLoaderTaskInfo>();
		/// <summary>
		/// Finished trees as JSON by key; entries are overwritten by later loads and never removed
		/// here.
		/// </summary>
		private static Dictionary<string, string> _taskResults = new Dictionary<string, string>();
        #endregion

        #region Properties
		public TaxonomyValueLoaderTaskInfo TaxonomyValueLoaderTaskInfo
		{
			get
			{
				return _taxonomyValueLoaderTaskInfo;
			}
			private set
			{
				_taxonomyValueLoaderTaskInfo = value;
			}
		}
		private int TaskCount
		{
			get
			{
				return _taskCount;
			}
			set
			{
				_taskCount = value;
			}
		}
		private List<TermNode> TermTree
		{
			get
			{
				return _termTree;
			}
			set
			{
				_termTree = value;
			}
		}
        #endregion

        #region Constructor
		public TaxonomyValueLoaderTask() : base()
		{
			TermTree = new List<TermNode>();
        }
        #endregion

        #region Methods

        #region public methods

        /// <summary>
        /// Loads the term data async.
        /// </summary>
        /// <param name="info">The info.</param>
		public static TaxonomyValueLoaderTaskInfo GetTermDataAsync(TaxonomyValueLoaderTaskInfo info, EventHandler<TaxonomyValueLoadedEventArgs> callback)
		{
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}
			string key = info.GetKey();
			TaxonomyValueLoaderTaskInfo existInfo;
			// A second request with an equal key only adds its callback to the first entry, so one
			// load serves both.
			lock (_taskResults)
			{
				if (_taskInfos.TryGetValue(key, out existInfo))
				{
					existInfo.Callbacks.Add(callback);
				}
				else
				{
					info.Callbacks.Add(callback);
					_taskInfos.Add(key, info);
				}
			}
			// Returns the info passed in even when its callback went onto an earlier entry; the
			// earlier entry's Callbacks list is the one that gets called.
			return info;
		}
		public static void LoadTasks()
		{
			lock (_taskResults)
			{
				// Emptied before any callback runs, so requests queued by the callbacks wait for the
				// next call.
				var pending = new List<TaxonomyValueLoaderTaskInfo>(_taskInfos.Values);
				_taskInfos.Clear();
				foreach (TaxonomyValueLoaderTaskInfo info in pending)
				{
					string key = info.GetKey();
					// Cached keys are answered synchronously with sender null, while the lock is
					// held; a callback on the same thread can still re-enter it.
					if (_taskResults.ContainsKey(key))
					{
                        string json = _taskResults[key];
                        foreach(EventHandler<TaxonomyValueLoadedEventArgs> callback in info.Callbacks)
						{
                            callback(null, new TaxonomyValueLoadedEventArgs(JsonHelper.FromJson<List<TermNode>>(json)));
						}
					}
					else
					{
                        // Each uncached entry gets its own loader, since TaskCount, TermTree and
                        // the failure flag belong to a single load.
                        var loader = new TaxonomyValueLoaderTask();
						loader.DoLoadTask(info);
					}
				}
			}
		}
        #endregion

        #region private methods

        public void DoLoadTask(TaxonomyValueLoaderTaskInfo info)
		{
            if (info == null)
            {
                throw new ArgumentNullException("task");
            }

			this.TaxonomyValueLoaderTaskInfo = info;

            var client = CreateService();
            // An AnchorId equal to Guid.Empty's string asks for the term set's top level; any
            // other anchor asks for that term's children. The first request passes null user
            // state, so its reply lands at the tree root and does not lower TaskCount.
            if (this.TaxonomyValueLoaderTaskInfo.AnchorId == Guid.Empty.ToString())
            {
                client.GetChildTermsInTermSetWithPagingComleted += (s, e) =>
                {
                    LoadData(s, e);
                };
                client.GetChildTermsInTermSetWithPagingAsync(null);
            }
            else
            {
                client.GetChildTermsInTermWithPagingComleted += (s, e) =>
                {
                    LoadData(s, e);
                };
                client.GetChildTermsInTermWithPagingAsync(null);
            }
        }

        private TaxonomyInternalServiceClient CreateService()
        {
            var client = new TaxonomyInternalServiceClient();
            // SiteUrl is used as given; a trailing slash on it would put a double slash into the
            // service path.
            client.WebServiceUrl = this.TaxonomyValueLoaderTaskInfo.SiteUrl + "/_vti_bin/TaxonomyInternalService.json";
            client.AnchorId = this.TaxonomyValueLoaderTaskInfo.AnchorId;
            client.SspId = this.TaxonomyValueLoaderTaskInfo.SspId;
            client.TermSetId = this.TaxonomyValueLoaderTaskInfo.TermSetId;
            client.Language = this.TaxonomyValueLoaderTaskInfo.Language;
            client.IsKeyword = false;
            return client;
        }

        private void LoadData(object sender, GetChildTermsInTermWithPagingComletedEventArgs e)
        {
            // Only child requests carry a string user state, so only their replies lower the count
            // of outstanding requests.
            if ((e.UserState as string) != null)
            {
                lock (this)
                {
                    TaskCount--;
                }
            }

            try
            {
                // Any failure here, including a service error raised by Items, is recorded. The
                // tree is then kept as far as it was built, but it is not cached.
                TermNode parent = TermNode.FindTermNodeById(TermTree, (e.UserState as string));
                // A null or unknown user state puts the items at the top level of the tree.
                List<TermNode> childrens = parent == null ? TermTree : parent.Children;

                foreach (var item in e.Items)
                {
                    // Items without an Id are skipped, and no request is made for their children.
                    if (!String.IsNullOrEmpty(item.Id))
                    {
                        var t = new TermNode()
                        {
                            Id = item.Id,
                            DefaultLabel = item.Nm,
                            AllowForSelection = item.It
                        };
                        childrens.Add(t);

                        long childCount = item.Cc;
                        // Children are fetched only when Cc is above zero and Recursive is set;
                        // otherwise Children stays null.
                        if (childCount > 0 && this.TaxonomyValueLoaderTaskInfo.Recursive)
                        {
                            t.Children = new List<TermNode>();
                            var client = CreateService();
                            // Counted before the request starts, so the reply always finds itself
                            // included when it decrements.
                            lock (this)
                            {
                                this.TaskCount++;
                            }
                            client.GetChildTermsInTermWithPagingComleted += (s, e1) =>
                            {
                                LoadData(s, e1);
                            };
                            // The term Id is passed as user state as well; LoadData reads it back
                            // to find the node whose Children receive the reply.
                            client.GetChildTermsInTermWithPagingAsync(item.Id, item.Id);
                        }
                    }
                }
            }
            catch(Exception)
            {
                _loadFailed = true;
            }

            // Example: the first reply holds A with Cc 2 and B with Cc 0, so TaskCount is 1 and
            // nothing fires yet; A's reply brings it to 0 and, if none of A's children start
            // further requests, completes the load.
            lock (this)
            {
                // Zero means every child reply has arrived. The tree is then cached unless a reply
                // failed, and each waiting callback receives its own deserialized copy.
                if (TaskCount == 0)
                {
                    var json = JsonHelper.ToJson(TermTree);
                    if (!_loadFailed)
                    {
                        lock (_taskResults)
                        {
                            _taskResults[this.TaxonomyValueLoaderTaskInfo.GetKey()] = json;
                        }
                    }
                    if (this.TaxonomyValueLoaderTaskInfo.Callbacks != null)
                    {
                        foreach (var callback in this.TaxonomyValueLoaderTaskInfo.Callbacks)
                        {
                            callback(this, new TaxonomyValueLoadedEventArgs(JsonHelper.FromJson<List<TermNode>>(json)));
                        }
                    }
                }
            }
        }
        #endregion

        #endregion
    }
}
