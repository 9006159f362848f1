/*
 * Describes one taxonomy load: where to fetch, which terms, whether to descend into children, and
 * whom to notify. GetKey joins site, anchor, SspId, term set, language and the recursive flag with
 * '/', e.g. "site/a/s/t/1/True", and the loader uses that key both to merge duplicate requests and
 * to find cached results.
 */
namespace Prirador.SharePoint.GanttView.Taxonomy
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Represents taxonomy key to load
    /// </summary>
    public class TaxonomyValueLoaderTaskInfo
    {
        public TaxonomyValueLoaderTaskInfo()
        {
            // Recursive defaults to true, so a task loads the whole subtree unless told otherwise.
            this.Recursive = true;
            this.Callbacks = new List<EventHandler<TaxonomyValueLoadedEventArgs>>();
        }

        public string SiteUrl { get; set; }
        
        public string AnchorId { get; set; }
        
        public string SspId { get; set; }
        
        public string TermSetId { get; set; }
        
        public int Language { get; set; }

        public List<EventHandler<TaxonomyValueLoadedEventArgs>> Callbacks { get; private set; }

        public bool Recursive { get; set; }

        public string GetKey()
        {
            return CreateKey(
                this.SiteUrl,
                this.AnchorId,
                this.SspId,
                this.TermSetId,
                Language.ToString(),
                Recursive.ToString());
        }

        public static string CreateKey(params string[] values)
        {
            return string.Join("/", values);
        }
    }
}
