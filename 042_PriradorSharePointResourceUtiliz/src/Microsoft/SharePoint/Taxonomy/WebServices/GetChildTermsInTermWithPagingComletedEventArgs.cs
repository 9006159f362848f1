/*
 * Completion arguments for an asynchronous operation that returns a list of TermStoreGenericObject
 * items.
 */
using System;
using System.ComponentModel;

namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    public class GetChildTermsInTermWithPagingComletedEventArgs : AsyncCompletedEventArgs
    {
        public System.Collections.Generic.List<TermStoreGenericObject> Items
        {
            get
            {
                // Throws if the operation failed or was cancelled; reading the public field _items
                // directly skips this check.
                RaiseExceptionIfNecessary();
                return _items;
            }
            private set
            {
                _items = value;
            }
        }

        public GetChildTermsInTermWithPagingComletedEventArgs(System.Collections.Generic.List<TermStoreGenericObject> results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            Items = results;
        }

        public System.Collections.Generic.List<TermStoreGenericObject> _items;
    }
}
