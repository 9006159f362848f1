/*
 * Loads taxonomy term trees from the site's TaxonomyInternalService JSON endpoint and caches each
 * finished tree as a JSON string under the task's GetKey. Callers queue requests with Add, which
 * merges the callbacks of requests sharing a key, then call RunAll, which answers cached keys at
 * once and starts a TaxonomyValueLoader for each other task. A loader makes one root request and,
 * when Recursive is set, one more for every term that reports children, grafting each reply into
 * its tree in OnLoaded. When no child request is outstanding it serializes the tree, caches it
 * unless a reply failed, and calls the task's callbacks.
 */
namespace Prirador.SharePoint.GanttView.Taxonomy
{
    using System;
    using System.Collections.Generic;
    using Microsoft.SharePoint.Taxonomy.WebServices;

    /// <summary>
    /// Implements asynchronous taxonomy key loader.
    /// </summary>
    internal class TaxonomyValueLoader
    {
        /// <summary>
        /// Pending tasks by key; this map and cachedValues are both guarded by locking
        /// cachedValues.
        /// </summary>
        private static Dictionary<string, TaxonomyValueLoaderTaskInfo> tasks = new Dictionary<string, TaxonomyValueLoaderTaskInfo>();
        /// <summary>
        /// Finished trees as JSON, shared by all loaders; nothing in this class removes a key.
        /// </summary>
        private static Dictionary<string, string> cachedValues = new Dictionary<string, string>();

        public static TaxonomyValueLoaderTaskInfo Add(TaxonomyValueLoaderTaskInfo info, EventHandler<TaxonomyValueLoadedEventArgs> callback)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            
            string key = info.GetKey();
            TaxonomyValueLoaderTaskInfo existing;

            lock (cachedValues)
            {
                // A second request with the same key adds its callback to the queued task, so one
                // load answers both callers.
                if (tasks.TryGetValue(key, out existing))
                {
                    existing.Callbacks.Add(callback);
                }
                else
                {
                    info.Callbacks.Add(callback);
                    tasks.Add(key, info);
                }
            }

            return info;            
        }

        public static void RunAll()
        {
            TaxonomyValueLoader helper;
            
            lock (cachedValues)
            {
                // Taken out of the queue before any callback runs, so tasks queued by the
                // callbacks themselves stay queued for the next RunAll.
                var pending = new List<TaxonomyValueLoaderTaskInfo>(tasks.Values);
                tasks.Clear();
                foreach (var task in pending)
                {
                    string key = task.GetKey();
                    if (cachedValues.ContainsKey(key))
                    {
                        var value = cachedValues[key];
                        foreach (var callback in task.Callbacks)
                        {
                            // Cached keys are answered synchronously with a null sender, and each
                            // callback gets its own deserialized list.
                            callback(null, new TaxonomyValueLoadedEventArgs(JSONHelper.Deserialize<List<TermNode>>(value)));
                        }
                    }
                    else
                    {
                        helper = new TaxonomyValueLoader();
                        // Run only starts the asynchronous requests; the callbacks fire later from
                        // OnLoaded.
                        helper.Run(task);
                    }
                }
            }
        }
        
        #region Class methods

        public TaxonomyValueLoader()
        {
            this.TermNodes = new List<TermNode>();
        }

        public TaxonomyValueLoaderTaskInfo Info { get; private set; }

        public void Run(TaxonomyValueLoaderTaskInfo task)
        {
            if (task == null)
            {
                throw new ArgumentNullException("task");
            }

            this.Info = task;

            var service = this.CreateServiceClient();
            // An anchor equal to the empty Guid string loads from the term set root, and any other
            // anchor loads that term's children. Both requests carry a null user state, which
            // OnLoaded treats as a top-level reply.
            if (this.Info.AnchorId == Guid.Empty.ToString())
            {
                service.GetChildTermsInTermSetWithPagingComleted += new EventHandler<GetChildTermsInTermWithPagingComletedEventArgs>(OnLoaded);
                service.GetChildTermsInTermSetWithPagingAsync(null);
            }
            else
            {
                service.GetChildTermsInTermWithPagingComleted += new EventHandler<GetChildTermsInTermWithPagingComletedEventArgs>(OnLoaded);
                service.GetChildTermsInTermWithPagingAsync((object)null);
            }
        }
        
        /// <summary>
        /// Each call builds a new client with the task's AnchorId, SspId, TermSetId and Language,
        /// aimed at the site URL plus /_vti_bin/TaxonomyInternalService.json.
        /// </summary>
        private TaxonomyInternalServiceClient CreateServiceClient()
        {
            var service = new TaxonomyInternalServiceClient();
            service.WebServiceUrl = this.Info.SiteUrl + "/_vti_bin/TaxonomyInternalService.json";
            service.AnchorId = this.Info.AnchorId;
            service.SspId = this.Info.SspId;
            service.TermSetId = this.Info.TermSetId;
            service.Language = this.Info.Language;
            service.IsKeyword = false;

            return service;
        }

        private void OnLoaded(object sender, GetChildTermsInTermWithPagingComletedEventArgs e)
        {
            // Only child replies carry a string user state, so only they balance the increment
            // made when they were requested; the root reply leaves the count as it is.
            if (e.UserState is string)
            {
                lock (this)
                {
                    this.InternalCalls -= 1;
                }
            }
            try
            {
                // A null user state finds no node, so the root reply fills TermNodes, while a
                // child reply finds its parent and fills the Children list created before its
                // request.
                var termNode = TermNode.FindTermNodeById(this.TermNodes, e.UserState as string);
                var items = termNode == null ? this.TermNodes : termNode.Children;

                foreach (var term in e.Items)
                {
                    // Items without an Id are skipped and never become nodes.
                    if (String.IsNullOrEmpty(term.Id))
                    {
                        continue;
                    }

                    var current = new TermNode
                    {
                        Id = term.Id,
                        DefaultLabel = term.Nm
                    };

                    items.Add(current);

                    long terms = term.Cc;
                    if (terms > 0 && this.Info.Recursive)
                    {
                        // Children is created before the request goes out so the reply has a list
                        // to add to.
                        current.Children = new List<TermNode>();
                        var service = CreateServiceClient();
                        // The count rises before the request starts, so the matching decrement in
                        // its reply can never run first.
                        lock (this)
                        {
                            this.InternalCalls += 1;
                        }

                        service.GetChildTermsInTermWithPagingComleted += new EventHandler<GetChildTermsInTermWithPagingComletedEventArgs>(OnLoaded);
                        // The child reply must come back with this term's Id as its user state,
                        // since OnLoaded uses that to find the parent node.
                        service.GetChildTermsInTermWithPagingAsync(term.Id, term.Id);
                    }
                }
            }
            catch (Exception)
            {
                // Any exception stops the rest of this reply's items but still falls through to
                // the completion check below.
                this.LoadFailed = true;
            }

            // Exactly one reply sees the count at zero, and only that reply caches the tree and
            // notifies callers. A reply that fails still runs this step, so the waiters are
            // answered with whatever was loaded, but that tree is not cached.
            lock (this)
            {
                if (this.InternalCalls == 0)
                {
                    var json = JSONHelper.Serialize(this.TermNodes);
                    if (!this.LoadFailed)
                    {
                        lock (cachedValues)
                        {
                            var key = this.Info.GetKey();
                            cachedValues[key] = json;
                        }
                    }

                    if (this.Info.Callbacks != null)
                    {
                        foreach (var callback in this.Info.Callbacks)
                        {
                            callback(this, new TaxonomyValueLoadedEventArgs(JSONHelper.Deserialize<List<TermNode>>(json)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Child requests still awaiting a reply; read and changed only under lock (this).
        /// </summary>
        private int InternalCalls { get; set; }

        private bool LoadFailed { get; set; }

        private List<TermNode> TermNodes { get; set; }

        #endregion

    }
}
