using System;
using System.Collections.Generic;

using Microsoft.SharePoint.Taxonomy.WebServices;

namespace Prirador.SharePoint.FileUploader.Taxonomy
{
    /// <summary>
    /// Carries one caller's own copy of a loaded term tree. Each callback receives a tree freshly
    /// deserialized from the cached JSON.
    /// </summary>
    public class TaxonomyValueLoadedEventArgs : EventArgs
    {
        private List<TermNode> _termTree;
        /// <summary>
        /// Gets or sets the term tree.
        /// </summary>
        /// <value>The term tree.</value>
        public List<TermNode> TermTree
        {
            get
            {
                return _termTree;
            }
            private set
            {
                _termTree = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TaxonomyValueLoadedEventArgs"/> class.
        /// </summary>
        /// <param name="termTree">The term tree.</param>
        public TaxonomyValueLoadedEventArgs(List<TermNode> termTree)
        {
            TermTree = termTree;
        }
    }
}
