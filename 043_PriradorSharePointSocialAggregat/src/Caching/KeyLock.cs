/*
 * Holds one private object per cache key for callers to lock on; it is created in the constructor
 * and never replaced.
 */
namespace Prirador.SharePoint.SocialAggregator.Caching
{
    internal class KeyLock
    {
        private readonly object syncRoot;

        public object SyncRoot
        {
            get
            {
                return syncRoot;
            }
        }

        internal KeyLock()
        {
            syncRoot = new object();
        }
    }
}
