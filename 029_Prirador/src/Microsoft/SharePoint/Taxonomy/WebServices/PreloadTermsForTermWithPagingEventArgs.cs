/*
 * Completion arguments for a preload request, carrying a list of TermStoreGenericParent beside the
 * error, cancellation flag and user state of AsyncCompletedEventArgs.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    public class PreloadTermsForTermWithPagingEventArgs : AsyncCompletedEventArgs
    {
        public List<TermStoreGenericParent> _items;

        public List<TermStoreGenericParent> Items
        {
            get
            {
                // A failed or cancelled call throws here instead of returning items.
                base.RaiseExceptionIfNecessary();

                return _items;
            }
            private set
            {
                _items = value;
            }
        }

        public PreloadTermsForTermWithPagingEventArgs(List<TermStoreGenericParent> items, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            Items = items;
        }
    }
}
