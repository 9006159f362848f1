using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Taxonomy.WebServices;

namespace Prirador.SharePoint.ResourceUtilizationView.Taxonomy
{
    /// <summary>
    /// Information about one request to a WebService.
    /// Multiple sources which request the same data
    /// can refer to one TaxonomyValueLoaderTaskInfo.
    /// </summary>
    public class TaxonomyValueLoaderTaskInfo
    {
        public string SiteUrl { get; set; }
        public string AnchorId { get; set; }
        public string SspId { get; set; }
        /// <summary>
        /// The Taxonomy Set Guid.
        /// </summary>
        public string TermSetId { get; set; }
        public int Language { get; set; }
        /// <summary>
        /// Several callers asking for the same data are added here and share one request.
        /// </summary>
        public List<EventHandler<TaxonomyValueLoadedEventArgs>> Callbacks { get; private set; }
        public bool Recursive { get; set; }

        public TaxonomyValueLoaderTaskInfo()
        {
            // Requests are recursive unless the caller turns it off.
            Recursive = true;
            this.Callbacks = new List<EventHandler<TaxonomyValueLoadedEventArgs>>();
        }

        /// <summary>
        /// Creates a key string of the current task
        /// </summary>
        public string GetKey()
        {
            // The key joins every request setting in a fixed order, so requests that differ only
            // in language or recursion do not share one key.
            return CreateKey(this.SiteUrl, this.AnchorId, this.SspId, this.TermSetId, this.Language.ToString(), this.Recursive.ToString());
        }

        /// <summary>
        /// Joins multiple strings with a slash to be used as a Key.
        /// </summary>
        public static string CreateKey(params string[] values)
        {
            // Values that contain "/" can make two different sets produce the same key.
            return string.Join("/", values);
        }
    }
}
