/*
 * Carries the item list of a finished asynchronous child-term request, next to the error,
 * cancellation flag and user state that AsyncCompletedEventArgs keeps.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    public class GetChildTermsInTermWithPagingComletedEventArgs : AsyncCompletedEventArgs
    {
        public List<TermStoreGenericObject> _items;

        public List<TermStoreGenericObject> Items
        {
            get
            {
                // RaiseExceptionIfNecessary throws when the call failed or was cancelled, so
                // reading Items surfaces the service error; reading the public _items field
                // directly skips that check.
                base.RaiseExceptionIfNecessary();

                return _items;
            }
            private set
            {
                _items = value;
            }
        }

        public GetChildTermsInTermWithPagingComletedEventArgs(List<TermStoreGenericObject> items, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            Items = items;
        }
    }
}
