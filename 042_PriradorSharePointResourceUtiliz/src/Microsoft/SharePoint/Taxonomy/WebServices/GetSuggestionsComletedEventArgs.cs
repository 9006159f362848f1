/*
 * Carries the suggestion groups returned by an asynchronous taxonomy call, together with its
 * error, cancellation flag and user state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Microsoft.SharePoint.Taxonomy.WebServices
{
    public class GetSuggestionsComletedEventArgs : AsyncCompletedEventArgs
    {
        public List<SuggestionGroupReturnObject> _items;
        public List<SuggestionGroupReturnObject> Items
        {
            get
            {
                // This throws if the call failed or was cancelled, so Items only gives a result
                // after a successful completion.
                this.RaiseExceptionIfNecessary();
                return this._items;
            }

            private set
            {
                this._items = value;
            }
        }

        public GetSuggestionsComletedEventArgs(List<SuggestionGroupReturnObject> items, Exception exception, bool cancelled, object userState) :
            base(exception, cancelled, userState)
        {
            Items = items;
        }
    }
}
