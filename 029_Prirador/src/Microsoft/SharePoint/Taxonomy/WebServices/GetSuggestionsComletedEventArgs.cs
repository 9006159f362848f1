/*
 * Wraps the result of an asynchronous suggestions request, a list of SuggestionGroupReturnObject,
 * on top of the error, cancellation flag and user state kept by AsyncCompletedEventArgs.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    public class GetSuggestionsComletedEventArgs : AsyncCompletedEventArgs
    {
        public List<SuggestionGroupReturnObject> _items;

        public List<SuggestionGroupReturnObject> Items
        {
            get
            {
                // Throws the stored error, or an exception for a cancelled call, before any items
                // are handed out.
                base.RaiseExceptionIfNecessary();

                return _items;
            }
            private set
            {
                _items = value;
            }
        }

        public GetSuggestionsComletedEventArgs(List<SuggestionGroupReturnObject> items, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            Items = items;
        }
    }
}
