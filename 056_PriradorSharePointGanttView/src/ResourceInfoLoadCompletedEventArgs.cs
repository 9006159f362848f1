/*
 * Hands a loaded ResourceInfoCollection to LoadCompleted handlers; ResourceInfoLoader gives each
 * handler its own Clone() of the results.
 */
using System;

namespace Prirador.SharePoint.GanttView
{
    class ResourceInfoLoadCompletedEventArgs : EventArgs
    {
        public ResourceInfoCollection ResourceInfoCollection
        {
            get;
            private set;
        }

        public ResourceInfoLoadCompletedEventArgs(ResourceInfoCollection resourceInfoCollection)
        {
            this.ResourceInfoCollection = resourceInfoCollection;
        }
    }
}
