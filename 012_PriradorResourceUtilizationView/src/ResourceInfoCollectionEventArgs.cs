using System;
using System.Windows;

namespace Prirador.SharePoint.ResourceUtilizationView
{
    /// <summary>
    /// Event args for LoadCompleted event, which release by class ResourceLoader
    /// </summary>
    internal class ResourceInfoCollectionEventArgs : EventArgs
    {
        // Collection with resource list
        private ResourceInfoCollection _resource;

        /// <summary>
        /// Return list  of resource
        /// </summary>
        public ResourceInfoCollection Resources
        {
            // ResourceLoader hands each handler its own clone, so changing this collection does
            // not touch the cache.
            get
            {
                // Return resource collection
                return _resource;
            }

            // Set only in the constructor, so the collection given to the handlers cannot be
            // swapped afterwards.
            private set
            {
                // Set resource collection
                _resource = value;
            }
        }

        /// <summary>
        /// Constructor of class ResourceInfoCollectionEventArgs
        /// </summary>
        /// <param name="resources">Value of resource collection</param>
        public ResourceInfoCollectionEventArgs(ResourceInfoCollection resources)
        {
            // Set property
            this.Resources = resources;
        }
    }
}
