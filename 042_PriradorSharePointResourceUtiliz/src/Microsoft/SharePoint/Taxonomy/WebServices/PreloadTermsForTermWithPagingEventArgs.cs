/*
 * Event arguments for an asynchronous term-preloading call that carry its result list. Reading
 * Items first calls RaiseExceptionIfNecessary, which throws when the call failed or was cancelled.
 * The public _items field returns the same list without that check.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Taxonomy.WebServices {

    public class PreloadTermsForTermWithPagingEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        public System.Collections.Generic.List<TermStoreGenericParent> _items;

        public System.Collections.Generic.List<TermStoreGenericParent> Items {
            get {
                this.RaiseExceptionIfNecessary();
                return this._items;
            }
            private set {
                this._items = value;
            }
        }

        public PreloadTermsForTermWithPagingEventArgs(System.Collections.Generic.List<TermStoreGenericParent> results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.Items = results;
        }
    }
}
