using System;

namespace Prirador.SharePoint.FileUploader.Taxonomy
{
    /// <summary>
    /// The name 042 gives this part's taxonomy loader (TaxonomyValueLoaderTask) in the property controls both parts
    /// build: a task is queued, and the queue is loaded once the property window has all its controls.
    /// </summary>
    internal static class TermChildLoader
    {
        public static TaxonomyValueLoaderTaskInfo RegisterTask(TaxonomyValueLoaderTaskInfo info, EventHandler<TaxonomyValueLoadedEventArgs> handler)
        {
            return TaxonomyValueLoaderTask.GetTermDataAsync(info, handler);
        }

        public static void ProcessPendingTasks()
        {
            TaxonomyValueLoaderTask.LoadTasks();
        }
    }
}
