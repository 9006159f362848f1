using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Runtime.Serialization.Json;
using System.Windows.Browser;
using Microsoft.SharePoint.Taxonomy.WebServices;


namespace Prirador.SharePoint.ResourceUtilizationView.Taxonomy
{
    /// <summary>
    /// This class is responsible for requesting taxonomy data from
    /// TaxonomyInternalService.
    /// </summary>
    internal class TermChildLoader
    {
        #region Static members

        /// <summary>
        /// Cache with loaders in progress.
        /// </summary>
        private static Dictionary<string, TaxonomyValueLoaderTaskInfo> loaderCache = 
            new Dictionary<string, TaxonomyValueLoaderTaskInfo>();
        /// <summary>
        /// Cache with loaded XML.
        /// </summary>
        private static Dictionary<string, string> resultCache = 
            new Dictionary<string, string>();

        /// <summary>
        /// Add task to internal task list. If another tasks is require same data,
        /// the second task would be interrupter. The callback would be added to 
        /// initial task, thus the result would be returned to both places that
        /// are interested in that same data.
        /// </summary>
        /// <param name="info">
        /// Task weith callback and info about what this task is uploading.
        /// </param>
        /// <param name="handler">
        /// Callback to trigger when data is loaded.
        /// </param>
        /// <returns>
        /// The provided task.
        /// </returns>
        public static TaxonomyValueLoaderTaskInfo RegisterTask(
            TaxonomyValueLoaderTaskInfo info,
            EventHandler<TaxonomyValueLoadedEventArgs> handler)
        {
            // A null task cannot produce a cache key, so it is rejected before the lock is taken.
            if (null == info)
                throw new ArgumentNullException("info");
            string key = info.GetKey();
            TaxonomyValueLoaderTaskInfo internalInfo;
            // Both caches are guarded by the same lock on resultCache, so registering and
            // processing never interleave.
            lock (resultCache)
            {
                // When a task with the same key is already pending, only the handler is added to
                // it, so one request serves every caller.
                if (loaderCache.TryGetValue(key, out internalInfo))
                {
                    internalInfo.Callbacks.Add(handler);
                }
                else
                {
                    info.Callbacks.Add(handler);
                    loaderCache.Add(key, info);
                }
            }
            // This returns the argument even when the handler was attached to an earlier task, so
            // the returned object may not be the one that loads.
            return info;
        }

        /// <summary>
        /// Initiate async loader for tasks in cach.
        /// </summary>
        public static void ProcessPendingTasks()
        {
            string key;
            string value;
            TermChildLoader loader;
            lock (resultCache)
            {
                // Every pending task either gets an answer from the cached result or starts a
                // loader. The pending list is emptied first, so tasks registered by the handlers
                // themselves wait for the next call.
                var pending = new List<TaxonomyValueLoaderTaskInfo>(loaderCache.Values);
                loaderCache.Clear();
                foreach (TaxonomyValueLoaderTaskInfo info in pending)
                {
                    key = info.GetKey();
                    if (resultCache.ContainsKey(key))
                    {
                        value = resultCache[key];
                        foreach (EventHandler<TaxonomyValueLoadedEventArgs> handler in info.Callbacks)
                        {
                            // Each handler gets its own list deserialized from the cached JSON, so
                            // one caller changing its tree does not affect another.
                            handler(null, new TaxonomyValueLoadedEventArgs(
                                JsonHelper.FromJson<List<TermNode>>(value)));
                        }
                    }
                    else
                    {
                        loader = new TermChildLoader();
                        loader.Load(info);
                    }
                }
            }
        }

        #endregion Static members

        #region Instance fields

        /// <summary>
        /// Gets the task currently beign processed.
        /// </summary>
        public TaxonomyValueLoaderTaskInfo CurrentTask { get; private set; }

        /// <summary>
        /// Amount of nested terms that are loading.
        /// </summary>
        private int _numOfNested;

        /// <summary>
        /// Root of the term tree for this loader; nested replies add into children of nodes already
        /// placed here.
        /// </summary>
        private List<TermNode> _result;
        private bool _loadFailed;

        #endregion Instance fields

        #region Instance properties

        #endregion Instance properties

        #region Construction

        public TermChildLoader()
        {
            _result = new List<TermNode>();
        }

        #endregion Construction

        #region Instance methods

        public void Load(TaxonomyValueLoaderTaskInfo task)
        {
            if (null == task)
                throw new ArgumentNullException("task");

            this.CurrentTask = task;
            TaxonomyInternalServiceClient service = 
                InitializeTaxonomyInternalServiceObject();
            // An all-zero GUID anchor means the task starts at the term set level instead of below
            // one term.
            if (CurrentTask.AnchorId == Guid.Empty.ToString())
            {
                service.GetChildTermsInTermSetWithPagingComleted +=
                    new EventHandler<GetChildTermsInTermWithPagingComletedEventArgs>(
                        GetChildTermsInTermWithPagingComleted);
                service.GetChildTermsInTermSetWithPagingAsync(null);
            }
            else
            {
                service.GetChildTermsInTermWithPagingComleted +=
                    new EventHandler<GetChildTermsInTermWithPagingComletedEventArgs>(
                        GetChildTermsInTermWithPagingComleted);
                service.GetChildTermsInTermWithPagingAsync(null);
            }
        }

        private TaxonomyInternalServiceClient InitializeTaxonomyInternalServiceObject()
        {

            TaxonomyInternalServiceClient service =
               new TaxonomyInternalServiceClient();
            // The service address is built from the site URL, so SiteUrl should have no trailing
            // slash.
            service.WebServiceUrl = CurrentTask.SiteUrl + 
                "/_vti_bin/TaxonomyInternalService.json";
            service.AnchorId = CurrentTask.AnchorId;
            service.SspId = CurrentTask.SspId;
            service.TermSetId = CurrentTask.TermSetId;
            service.Language = CurrentTask.Language;
            service.IsKeyword = false;

            return service;
        }

        /// <summary>
        /// Serves the first reply and every nested reply; a string user state marks a nested reply,
        /// whose pending count drops first.
        /// </summary>
        private void GetChildTermsInTermWithPagingComleted(
            object sender, GetChildTermsInTermWithPagingComletedEventArgs e)
        {
            if (e.UserState is string)
            {
                lock (this)
                {
                    _numOfNested--;
                }
            }
            try
            {
                TermNode parent = TermNode.FindTermNodeById(
                    _result, e.UserState as string);
                // If no node matches the user state, the items are added at the root.
                List<TermNode> result = parent == null ? 
                    _result : parent.Children;
                foreach (TermStoreGenericObject node in e.Items)
                {
                    if (string.IsNullOrEmpty(node.Id))
                        continue;
                    TermNode item = new TermNode();
                    item.Id = node.Id;
                    item.DefaultLabel = node.Nm;
                    TermNode termNode = item;
                    result.Add(termNode);
                    long depth = node.Cc;
                    // A nested request is only made for recursive tasks, and the counter is raised
                    // before the call so completion cannot be reported early.
                    if ((depth > 0) && (CurrentTask.Recursive))
                    {

                        termNode.Children = new List<TermNode>();
                        TaxonomyInternalServiceClient service = InitializeTaxonomyInternalServiceObject();
                        lock (this)
                        {
                            _numOfNested++;
                        }
                        service.GetChildTermsInTermWithPagingComleted += new EventHandler<GetChildTermsInTermWithPagingComletedEventArgs>(GetChildTermsInTermWithPagingComleted);
                        // The term id is sent as user state so the reply can locate its parent
                        // node.
                        service.GetChildTermsInTermWithPagingAsync(node.Id, node.Id);
                    }
                }
            }
            catch (Exception)
            {
                _loadFailed = true;
            }

            lock (this)
            {
                // Results are cached and callbacks run only when no nested request is outstanding.
                if (_numOfNested == 0)
                {
                    string res = JsonHelper.ToJson<List<TermNode>>(_result);
                    // A tree with a failed reply is not cached.
                    if (!_loadFailed)
                    {
                        lock (resultCache)
                        {
                            string key = CurrentTask.GetKey();
                            // Stored as JSON, so later readers can deserialize a separate copy.
                            resultCache[key] = res;
                        }
                    }
                    if (null != CurrentTask.Callbacks)
                    {
                        foreach (EventHandler<TaxonomyValueLoadedEventArgs> handler in CurrentTask.Callbacks)
                        {
                            handler(this, 
                                new TaxonomyValueLoadedEventArgs(JsonHelper.FromJson<List<TermNode>>(res)));
                        }
                    }
                }
            }
        }

        #endregion Instance methods
    }
}
