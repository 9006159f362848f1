/*
 * Wraps SOAP list operations in the event-based asynchronous pattern on top of a WCF ClientBase
 * channel. Each public ...Async method packs its arguments into an object array and hands
 * ClientBase.InvokeAsync three cached delegates. The begin step unpacks the array, wraps the
 * values in a request message body and starts the channel call. The end step finishes the call and
 * returns the unwrapped result in a one-element array. The completion step raises the matching
 * ...Completed event. The array positions written by each ...Async method must match the indices
 * its begin step reads.
 */
namespace Prirador.SharePoint.GanttView.Services.Lists {
    
    public partial class ListsSoapClient : System.ServiceModel.ClientBase<Prirador.SharePoint.GanttView.Services.Lists.ListsSoap>, ListsSoap {
        
        /// <summary>
        /// Completion step passed to InvokeAsync as a SendOrPostCallback. ClientBase runs the end
        /// step first, then posts this handler through the synchronization context captured when
        /// GetListItemChangesWithKnowledgeAsync was called. Under a UI context it therefore runs on
        /// that context's thread, not on the I/O thread that finished the call.
        /// </summary>
        private void OnGetListItemChangesWithKnowledgeCompleted(object state) {
            // With no subscriber attached, the completed state is dropped here, including any
            // error, and nothing else sees it.
            if ((this.GetListItemChangesWithKnowledgeCompleted != null)) {
                // state arrives as the InvokeAsyncCompletedEventArgs that ClientBase builds for a
                // callback registered through InvokeAsync. The cast ties this handler to being
                // used only in that role.
                System.ServiceModel.ClientBase<Prirador.SharePoint.GanttView.Services.Lists.ListsSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<Prirador.SharePoint.GanttView.Services.Lists.ListsSoap>.InvokeAsyncCompletedEventArgs)(state));
                // Results, Error, Cancelled and UserState are moved into the operation's own event
                // args type so subscribers get a typed result. UserState is the object given to
                // the ten-argument overload, or null when the shorter overload was used.
                this.GetListItemChangesWithKnowledgeCompleted(this, new GetListItemChangesWithKnowledgeCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Convenience overload that forwards with userState null. A subscriber then cannot tell
        /// concurrent calls of this operation apart by their state object.
        /// </summary>
        public void GetListItemChangesWithKnowledgeAsync(string listName, string viewName, System.Xml.Linq.XElement query, System.Xml.Linq.XElement viewFields, string rowLimit, System.Xml.Linq.XElement queryOptions, string syncScope, System.Xml.Linq.XElement knowledge, System.Xml.Linq.XElement contains) {
            this.GetListItemChangesWithKnowledgeAsync(listName, viewName, query, viewFields, rowLimit, queryOptions, syncScope, knowledge, contains, null);
        }
        
        /// <summary>
        /// Starts the operation and returns at once; the result arrives only through
        /// GetListItemChangesWithKnowledgeCompleted. userState is not read here and travels to the
        /// event args, so a caller can match each completion to its request.
        /// </summary>
        public void GetListItemChangesWithKnowledgeAsync(string listName, string viewName, System.Xml.Linq.XElement query, System.Xml.Linq.XElement viewFields, string rowLimit, System.Xml.Linq.XElement queryOptions, string syncScope, System.Xml.Linq.XElement knowledge, System.Xml.Linq.XElement contains, object userState) {
            // The three delegates are created on the first call and cached in fields. Later calls
            // on the same client instance reuse those instances instead of allocating new ones.
            if ((this.onBeginGetListItemChangesWithKnowledgeDelegate == null)) {
                this.onBeginGetListItemChangesWithKnowledgeDelegate = new BeginOperationDelegate(this.OnBeginGetListItemChangesWithKnowledge);
            }
            if ((this.onEndGetListItemChangesWithKnowledgeDelegate == null)) {
                this.onEndGetListItemChangesWithKnowledgeDelegate = new EndOperationDelegate(this.OnEndGetListItemChangesWithKnowledge);
            }
            // The completion delegate is a SendOrPostCallback because ClientBase posts it through
            // an AsyncOperation rather than invoking it directly where the channel call ended.
            if ((this.onGetListItemChangesWithKnowledgeCompletedDelegate == null)) {
                this.onGetListItemChangesWithKnowledgeCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetListItemChangesWithKnowledgeCompleted);
            }
            // Array order is the contract with the begin step. listName is at index 0 and contains
            // is at index 8, nine values in all. Moving one value here without changing the reader
            // shifts every later index.
            base.InvokeAsync(this.onBeginGetListItemChangesWithKnowledgeDelegate, new object[] {
                        listName,
                        viewName,
                        query,
                        viewFields,
                        rowLimit,
                        queryOptions,
                        syncScope,
                        knowledge,
                        contains}, this.onEndGetListItemChangesWithKnowledgeDelegate, this.onGetListItemChangesWithKnowledgeCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Begin step for GetListItemChangesSinceToken, called by InvokeAsync with the eight-value
        /// array from GetListItemChangesSinceTokenAsync. It casts each slot back to its type and
        /// forwards to the typed overload of the same name, which builds the request message.
        /// </summary>
        private System.IAsyncResult OnBeginGetListItemChangesSinceToken(object[] inValues, System.AsyncCallback callback, object asyncState) {
            // These indices must mirror the array built in GetListItemChangesSinceTokenAsync. A
            // mismatch between a string slot and an XElement slot throws InvalidCastException
            // here. Swapping two string slots, such as listName and viewName, passes without error
            // and sends wrong values.
            string listName = ((string)(inValues[0]));
            string viewName = ((string)(inValues[1]));
            System.Xml.Linq.XElement query = ((System.Xml.Linq.XElement)(inValues[2]));
            System.Xml.Linq.XElement viewFields = ((System.Xml.Linq.XElement)(inValues[3]));
            string rowLimit = ((string)(inValues[4]));
            System.Xml.Linq.XElement queryOptions = ((System.Xml.Linq.XElement)(inValues[5]));
            // changeToken sits at index 6, between queryOptions at 5 and contains at 7, exactly as
            // the caller packs it.
            string changeToken = ((string)(inValues[6]));
            System.Xml.Linq.XElement contains = ((System.Xml.Linq.XElement)(inValues[7]));
            // callback and asyncState come from ClientBase and must reach the channel unchanged.
            // ClientBase relies on them to run the end step and the completion step once the call
            // finishes.
            return this.OnBeginGetListItemChangesSinceToken(listName, viewName, query, viewFields, rowLimit, queryOptions, changeToken, contains, callback, asyncState);
        }
        
        /// <summary>
        /// End step: finishes the channel call and boxes the single XElement result at index 0.
        /// That one-element array is what ClientBase stores as Results for the completed event
        /// args.
        /// </summary>
        private object[] OnEndGetListItemChangesSinceToken(System.IAsyncResult result) {
            // An exception from the service or the channel surfaces in this call. ClientBase
            // catches it and delivers it through Error on the completion event, instead of
            // throwing it to the code that called the Async method.
            System.Xml.Linq.XElement retVal = this.EndGetListItemChangesSinceToken(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// Completion step for the since-token query. It follows the same flow as the
        /// knowledge-based handler above and raises GetListItemChangesSinceTokenCompleted when a
        /// handler is attached.
        /// </summary>
        private void OnGetListItemChangesSinceTokenCompleted(object state) {
            if ((this.GetListItemChangesSinceTokenCompleted != null)) {
                System.ServiceModel.ClientBase<Prirador.SharePoint.GanttView.Services.Lists.ListsSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<Prirador.SharePoint.GanttView.Services.Lists.ListsSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetListItemChangesSinceTokenCompleted(this, new GetListItemChangesSinceTokenCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Overload without a state object; it forwards with userState null.
        /// </summary>
        public void GetListItemChangesSinceTokenAsync(string listName, string viewName, System.Xml.Linq.XElement query, System.Xml.Linq.XElement viewFields, string rowLimit, System.Xml.Linq.XElement queryOptions, string changeToken, System.Xml.Linq.XElement contains) {
            this.GetListItemChangesSinceTokenAsync(listName, viewName, query, viewFields, rowLimit, queryOptions, changeToken, contains, null);
        }
        
        /// <summary>
        /// Starts the since-token query. For example, GetListItemChangesSinceTokenAsync("Tasks",
        /// null, q, f, "100", o, token, c) packs eight values with token at index 6 and c at index
        /// 7. OnBeginGetListItemChangesSinceToken reads them back by the same positions.
        /// </summary>
        public void GetListItemChangesSinceTokenAsync(string listName, string viewName, System.Xml.Linq.XElement query, System.Xml.Linq.XElement viewFields, string rowLimit, System.Xml.Linq.XElement queryOptions, string changeToken, System.Xml.Linq.XElement contains, object userState) {
            // The delegates are created lazily and cached per client instance, as for the other
            // operations.
            if ((this.onBeginGetListItemChangesSinceTokenDelegate == null)) {
                this.onBeginGetListItemChangesSinceTokenDelegate = new BeginOperationDelegate(this.OnBeginGetListItemChangesSinceToken);
            }
            if ((this.onEndGetListItemChangesSinceTokenDelegate == null)) {
                this.onEndGetListItemChangesSinceTokenDelegate = new EndOperationDelegate(this.OnEndGetListItemChangesSinceToken);
            }
            if ((this.onGetListItemChangesSinceTokenCompletedDelegate == null)) {
                this.onGetListItemChangesSinceTokenCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetListItemChangesSinceTokenCompleted);
            }
            // rowLimit travels as a string, not a number, through the array and into the request
            // body.
            base.InvokeAsync(this.onBeginGetListItemChangesSinceTokenDelegate, new object[] {
                        listName,
                        viewName,
                        query,
                        viewFields,
                        rowLimit,
                        queryOptions,
                        changeToken,
                        contains}, this.onEndGetListItemChangesSinceTokenDelegate, this.onGetListItemChangesSinceTokenCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Explicit interface member, so it can be reached only through a ListsSoap reference; this
        /// is why the typed begin step casts this to ListsSoap. It forwards the whole request
        /// message to the WCF channel proxy without changing it.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginGetListItemChangesSinceToken(Prirador.SharePoint.GanttView.Services.Lists.GetListItemChangesSinceTokenRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetListItemChangesSinceToken(request, callback, asyncState);
        }
        
        /// <summary>
        /// Typed begin step, reached only from the array-unpacking overload of the same name. The
        /// Advanced attribute hides it from default completion lists in editors that honor it.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult OnBeginGetListItemChangesSinceToken(string listName, string viewName, System.Xml.Linq.XElement query, System.Xml.Linq.XElement viewFields, string rowLimit, System.Xml.Linq.XElement queryOptions, string changeToken, System.Xml.Linq.XElement contains, System.AsyncCallback callback, object asyncState) {
            // Builds the wrapped request. The message object and its Body are created separately,
            // then each parameter is copied into the Body field of the same name.
            Prirador.SharePoint.GanttView.Services.Lists.GetListItemChangesSinceTokenRequest inValue = new Prirador.SharePoint.GanttView.Services.Lists.GetListItemChangesSinceTokenRequest();
            // Body must be assigned before the field writes below; otherwise each write would
            // dereference null and throw.
            inValue.Body = new Prirador.SharePoint.GanttView.Services.Lists.GetListItemChangesSinceTokenRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.viewName = viewName;
            inValue.Body.query = query;
            inValue.Body.viewFields = viewFields;
            inValue.Body.rowLimit = rowLimit;
            inValue.Body.queryOptions = queryOptions;
            inValue.Body.changeToken = changeToken;
            inValue.Body.contains = contains;
            // The cast is required to call the explicitly implemented
            // BeginGetListItemChangesSinceToken. Explicit members are not visible on the class
            // type, so the call would not compile without it.
            return ((Prirador.SharePoint.GanttView.Services.Lists.ListsSoap)(this)).BeginGetListItemChangesSinceToken(inValue, callback, asyncState);
        }
        
        /// <summary>
        /// Explicit interface end step. It returns the whole response message and leaves unwrapping
        /// to the private EndGetListItemChangesSinceToken.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Prirador.SharePoint.GanttView.Services.Lists.GetListItemChangesSinceTokenResponse ListsSoap.EndGetListItemChangesSinceToken(System.IAsyncResult result) {
            return base.Channel.EndGetListItemChangesSinceToken(result);
        }
        
        /// <summary>
        /// Private helper with the same name as the interface member but a different return type.
        /// It ends the call through the interface and returns only the XElement payload.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetListItemChangesSinceToken(System.IAsyncResult result) {
            // result must be the IAsyncResult returned by the matching begin call on this channel.
            // ClientBase passes that same object to the end step.
            Prirador.SharePoint.GanttView.Services.Lists.GetListItemChangesSinceTokenResponse retVal = ((Prirador.SharePoint.GanttView.Services.Lists.ListsSoap)(this)).EndGetListItemChangesSinceToken(result);
            // Only Body.GetListItemChangesSinceTokenResult leaves this method; the rest of the
            // response message is not returned. A response with a null Body would throw here, and
            // that exception would reach subscribers through Error.
            return retVal.Body.GetListItemChangesSinceTokenResult;
        }
        
        /// <summary>
        /// Begin step for UpdateListItems. Index 0 is the list name and index 1 is the updates
        /// XElement, matching the two-element array built in UpdateListItemsAsync.
        /// </summary>
        private System.IAsyncResult OnBeginUpdateListItems(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            System.Xml.Linq.XElement updates = ((System.Xml.Linq.XElement)(inValues[1]));
            return this.OnBeginUpdateListItems(listName, updates, callback, asyncState);
        }
        
        /// <summary>
        /// Returns a one-element array holding the XElement result of the update at index 0.
        /// </summary>
        private object[] OnEndUpdateListItems(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndUpdateListItems(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// Raises UpdateListItemsCompleted on the posted context, only when at least one handler is
        /// attached.
        /// </summary>
        private void OnUpdateListItemsCompleted(object state) {
            if ((this.UpdateListItemsCompleted != null)) {
                System.ServiceModel.ClientBase<Prirador.SharePoint.GanttView.Services.Lists.ListsSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<Prirador.SharePoint.GanttView.Services.Lists.ListsSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.UpdateListItemsCompleted(this, new UpdateListItemsCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Example: UpdateListItemsAsync("Tasks", updates) calls the three-argument overload with
        /// userState null, which produces the array {"Tasks", updates}.
        /// </summary>
        public void UpdateListItemsAsync(string listName, System.Xml.Linq.XElement updates) {
            this.UpdateListItemsAsync(listName, updates, null);
        }
        
        /// <summary>
        /// The updates element is not inspected here. Its reference is placed in the array and
        /// later into the request body.
        /// </summary>
        public void UpdateListItemsAsync(string listName, System.Xml.Linq.XElement updates, object userState) {
            if ((this.onBeginUpdateListItemsDelegate == null)) {
                this.onBeginUpdateListItemsDelegate = new BeginOperationDelegate(this.OnBeginUpdateListItems);
            }
            if ((this.onEndUpdateListItemsDelegate == null)) {
                this.onEndUpdateListItemsDelegate = new EndOperationDelegate(this.OnEndUpdateListItems);
            }
            if ((this.onUpdateListItemsCompletedDelegate == null)) {
                this.onUpdateListItemsCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnUpdateListItemsCompleted);
            }
            // Only two values are packed, so OnBeginUpdateListItems reads indices 0 and 1 and
            // nothing beyond them.
            base.InvokeAsync(this.onBeginUpdateListItemsDelegate, new object[] {
                        listName,
                        updates}, this.onEndUpdateListItemsDelegate, this.onUpdateListItemsCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Forwards the update request message directly to the channel proxy.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginUpdateListItems(Prirador.SharePoint.GanttView.Services.Lists.UpdateListItemsRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginUpdateListItems(request, callback, asyncState);
        }
        
        /// <summary>
        /// Builds UpdateListItemsRequest with listName and updates in its Body, then starts the
        /// call through the explicit interface member.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult OnBeginUpdateListItems(string listName, System.Xml.Linq.XElement updates, System.AsyncCallback callback, object asyncState) {
            Prirador.SharePoint.GanttView.Services.Lists.UpdateListItemsRequest inValue = new Prirador.SharePoint.GanttView.Services.Lists.UpdateListItemsRequest();
            inValue.Body = new Prirador.SharePoint.GanttView.Services.Lists.UpdateListItemsRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.updates = updates;
            // Uses the same interface cast as the other typed begin steps. The AsyncCallback from
            // ClientBase is passed along so the end step runs when the call completes.
            return ((Prirador.SharePoint.GanttView.Services.Lists.ListsSoap)(this)).BeginUpdateListItems(inValue, callback, asyncState);
        }
        
        /// <summary>
        /// Returns the full UpdateListItemsResponse; the private overload below unwraps it.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Prirador.SharePoint.GanttView.Services.Lists.UpdateListItemsResponse ListsSoap.EndUpdateListItems(System.IAsyncResult result) {
            return base.Channel.EndUpdateListItems(result);
        }
        
        /// <summary>
        /// Ends the update through the interface and hands back only the XElement payload.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndUpdateListItems(System.IAsyncResult result) {
            Prirador.SharePoint.GanttView.Services.Lists.UpdateListItemsResponse retVal = ((Prirador.SharePoint.GanttView.Services.Lists.ListsSoap)(this)).EndUpdateListItems(result);
            // Only UpdateListItemsResult leaves this method; a null Body in the response would
            // throw here and be reported through Error.
            return retVal.Body.UpdateListItemsResult;
        }
        
        /// <summary>
        /// Four-value layout: listName at 0, updates at 1, syncScope at 2, knowledge at 3.
        /// syncScope is a string and knowledge an XElement, so swapping those two makes the casts
        /// throw.
        /// </summary>
        private System.IAsyncResult OnBeginUpdateListItemsWithKnowledge(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            System.Xml.Linq.XElement updates = ((System.Xml.Linq.XElement)(inValues[1]));
            string syncScope = ((string)(inValues[2]));
            System.Xml.Linq.XElement knowledge = ((System.Xml.Linq.XElement)(inValues[3]));
            return this.OnBeginUpdateListItemsWithKnowledge(listName, updates, syncScope, knowledge, callback, asyncState);
        }
        
        /// <summary>
        /// Boxes the XElement result at index 0 for the completed event args.
        /// </summary>
        private object[] OnEndUpdateListItemsWithKnowledge(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndUpdateListItemsWithKnowledge(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// Raises UpdateListItemsWithKnowledgeCompleted with typed args, only when a handler is
        /// attached.
        /// </summary>
        private void OnUpdateListItemsWithKnowledgeCompleted(object state) {
            if ((this.UpdateListItemsWithKnowledgeCompleted != null)) {
                System.ServiceModel.ClientBase<Prirador.SharePoint.GanttView.Services.Lists.ListsSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<Prirador.SharePoint.GanttView.Services.Lists.ListsSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.UpdateListItemsWithKnowledgeCompleted(this, new UpdateListItemsWithKnowledgeCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Overload without a state object; forwards with userState null.
        /// </summary>
        public void UpdateListItemsWithKnowledgeAsync(string listName, System.Xml.Linq.XElement updates, string syncScope, System.Xml.Linq.XElement knowledge) {
            this.UpdateListItemsWithKnowledgeAsync(listName, updates, syncScope, knowledge, null);
        }
        
        /// <summary>
        /// Starts the knowledge-based update and returns at once; the result arrives through
        /// UpdateListItemsWithKnowledgeCompleted.
        /// </summary>
        public void UpdateListItemsWithKnowledgeAsync(string listName, System.Xml.Linq.XElement updates, string syncScope, System.Xml.Linq.XElement knowledge, object userState) {
            if ((this.onBeginUpdateListItemsWithKnowledgeDelegate == null)) {
                this.onBeginUpdateListItemsWithKnowledgeDelegate = new BeginOperationDelegate(this.OnBeginUpdateListItemsWithKnowledge);
            }
            if ((this.onEndUpdateListItemsWithKnowledgeDelegate == null)) {
                this.onEndUpdateListItemsWithKnowledgeDelegate = new EndOperationDelegate(this.OnEndUpdateListItemsWithKnowledge);
            }
            if ((this.onUpdateListItemsWithKnowledgeCompletedDelegate == null)) {
                this.onUpdateListItemsWithKnowledgeCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnUpdateListItemsWithKnowledgeCompleted);
            }
            // The packing order here must stay in step with the four indices read in
            // OnBeginUpdateListItemsWithKnowledge.
            base.InvokeAsync(this.onBeginUpdateListItemsWithKnowledgeDelegate, new object[] {
                        listName,
                        updates,
                        syncScope,
                        knowledge}, this.onEndUpdateListItemsWithKnowledgeDelegate, this.onUpdateListItemsWithKnowledgeCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Forwards the knowledge-based update request to the channel unchanged.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginUpdateListItemsWithKnowledge(Prirador.SharePoint.GanttView.Services.Lists.UpdateListItemsWithKnowledgeRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginUpdateListItemsWithKnowledge(request, callback, asyncState);
        }
        
        /// <summary>
        /// Copies the four values into the request Body. Unlike UpdateListItems, it also carries
        /// syncScope and knowledge.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult OnBeginUpdateListItemsWithKnowledge(string listName, System.Xml.Linq.XElement updates, string syncScope, System.Xml.Linq.XElement knowledge, System.AsyncCallback callback, object asyncState) {
            Prirador.SharePoint.GanttView.Services.Lists.UpdateListItemsWithKnowledgeRequest inValue = new Prirador.SharePoint.GanttView.Services.Lists.UpdateListItemsWithKnowledgeRequest();
            inValue.Body = new Prirador.SharePoint.GanttView.Services.Lists.UpdateListItemsWithKnowledgeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.updates = updates;
            inValue.Body.syncScope = syncScope;
            inValue.Body.knowledge = knowledge;
            return ((Prirador.SharePoint.GanttView.Services.Lists.ListsSoap)(this)).BeginUpdateListItemsWithKnowledge(inValue, callback, asyncState);
        }
        
        /// <summary>
        /// Returns the whole response message for the private overload below to unwrap.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Prirador.SharePoint.GanttView.Services.Lists.UpdateListItemsWithKnowledgeResponse ListsSoap.EndUpdateListItemsWithKnowledge(System.IAsyncResult result) {
            return base.Channel.EndUpdateListItemsWithKnowledge(result);
        }
        
        /// <summary>
        /// Ends the call through the interface and returns the XElement result only.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndUpdateListItemsWithKnowledge(System.IAsyncResult result) {
            Prirador.SharePoint.GanttView.Services.Lists.UpdateListItemsWithKnowledgeResponse retVal = ((Prirador.SharePoint.GanttView.Services.Lists.ListsSoap)(this)).EndUpdateListItemsWithKnowledge(result);
            return retVal.Body.UpdateListItemsWithKnowledgeResult;
        }
        
        /// <summary>
        /// Begin step for AddDiscussionBoardItem. message is a byte array, so its slot is cast to
        /// byte[]; a string at index 1 would fail that cast.
        /// </summary>
        private System.IAsyncResult OnBeginAddDiscussionBoardItem(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            byte[] message = ((byte[])(inValues[1]));
            return this.OnBeginAddDiscussionBoardItem(listName, message, callback, asyncState);
        }
        
        /// <summary>
        /// Boxes the XElement result of the add at index 0.
        /// </summary>
        private object[] OnEndAddDiscussionBoardItem(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndAddDiscussionBoardItem(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// Raises AddDiscussionBoardItemCompleted when a handler is attached.
        /// </summary>
        private void OnAddDiscussionBoardItemCompleted(object state) {
            if ((this.AddDiscussionBoardItemCompleted != null)) {
                System.ServiceModel.ClientBase<Prirador.SharePoint.GanttView.Services.Lists.ListsSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<Prirador.SharePoint.GanttView.Services.Lists.ListsSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.AddDiscussionBoardItemCompleted(this, new AddDiscussionBoardItemCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Overload without a state object; forwards with userState null.
        /// </summary>
        public void AddDiscussionBoardItemAsync(string listName, byte[] message) {
            this.AddDiscussionBoardItemAsync(listName, message, null);
        }
        
        /// <summary>
        /// The message bytes go into the array by reference. This method reads neither their length
        /// nor their content.
        /// </summary>
        public void AddDiscussionBoardItemAsync(string listName, byte[] message, object userState) {
            if ((this.onBeginAddDiscussionBoardItemDelegate == null)) {
                this.onBeginAddDiscussionBoardItemDelegate = new BeginOperationDelegate(this.OnBeginAddDiscussionBoardItem);
            }
            if ((this.onEndAddDiscussionBoardItemDelegate == null)) {
                this.onEndAddDiscussionBoardItemDelegate = new EndOperationDelegate(this.OnEndAddDiscussionBoardItem);
            }
            if ((this.onAddDiscussionBoardItemCompletedDelegate == null)) {
                this.onAddDiscussionBoardItemCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnAddDiscussionBoardItemCompleted);
            }
            // listName at index 0 and message at index 1, the order OnBeginAddDiscussionBoardItem
            // reads.
            base.InvokeAsync(this.onBeginAddDiscussionBoardItemDelegate, new object[] {
                        listName,
                        message}, this.onEndAddDiscussionBoardItemDelegate, this.onAddDiscussionBoardItemCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Forwards the discussion board request message to the channel proxy.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginAddDiscussionBoardItem(Prirador.SharePoint.GanttView.Services.Lists.AddDiscussionBoardItemRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginAddDiscussionBoardItem(request, callback, asyncState);
        }
        
        /// <summary>
        /// Places listName and the message bytes in the request Body and starts the call through
        /// the interface.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult OnBeginAddDiscussionBoardItem(string listName, byte[] message, System.AsyncCallback callback, object asyncState) {
            Prirador.SharePoint.GanttView.Services.Lists.AddDiscussionBoardItemRequest inValue = new Prirador.SharePoint.GanttView.Services.Lists.AddDiscussionBoardItemRequest();
            inValue.Body = new Prirador.SharePoint.GanttView.Services.Lists.AddDiscussionBoardItemRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.message = message;
            return ((Prirador.SharePoint.GanttView.Services.Lists.ListsSoap)(this)).BeginAddDiscussionBoardItem(inValue, callback, asyncState);
        }
        
        /// <summary>
        /// Returns the whole response message; unwrapping happens in the private overload.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Prirador.SharePoint.GanttView.Services.Lists.AddDiscussionBoardItemResponse ListsSoap.EndAddDiscussionBoardItem(System.IAsyncResult result) {
            return base.Channel.EndAddDiscussionBoardItem(result);
        }
        
        /// <summary>
        /// Ends the call and returns only AddDiscussionBoardItemResult.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndAddDiscussionBoardItem(System.IAsyncResult result) {
            Prirador.SharePoint.GanttView.Services.Lists.AddDiscussionBoardItemResponse retVal = ((Prirador.SharePoint.GanttView.Services.Lists.ListsSoap)(this)).EndAddDiscussionBoardItem(result);
            return retVal.Body.AddDiscussionBoardItemResult;
        }
        
        /// <summary>
        /// Begin step for AddWikiPage, reading three strings in the order strListName,
        /// listRelPageUrl, wikiContent. All three share a type, so a reordering would not throw and
        /// would send each value under the wrong field.
        /// </summary>
        private System.IAsyncResult OnBeginAddWikiPage(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string strListName = ((string)(inValues[0]));
            string listRelPageUrl = ((string)(inValues[1]));
            string wikiContent = ((string)(inValues[2]));
            return this.OnBeginAddWikiPage(strListName, listRelPageUrl, wikiContent, callback, asyncState);
        }
        
        /// <summary>
        /// Boxes the XElement result of the page add at index 0.
        /// </summary>
        private object[] OnEndAddWikiPage(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndAddWikiPage(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// Raises AddWikiPageCompleted when a handler is attached.
        /// </summary>
        private void OnAddWikiPageCompleted(object state) {
            if ((this.AddWikiPageCompleted != null)) {
                System.ServiceModel.ClientBase<Prirador.SharePoint.GanttView.Services.Lists.ListsSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<Prirador.SharePoint.GanttView.Services.Lists.ListsSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.AddWikiPageCompleted(this, new AddWikiPageCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Overload without a state object; forwards with userState null.
        /// </summary>
        public void AddWikiPageAsync(string strListName, string listRelPageUrl, string wikiContent) {
            this.AddWikiPageAsync(strListName, listRelPageUrl, wikiContent, null);
        }
        
        /// <summary>
        /// Starts the wiki page add; the outcome, including errors, arrives only through
        /// AddWikiPageCompleted.
        /// </summary>
        public void AddWikiPageAsync(string strListName, string listRelPageUrl, string wikiContent, object userState) {
            if ((this.onBeginAddWikiPageDelegate == null)) {
                this.onBeginAddWikiPageDelegate = new BeginOperationDelegate(this.OnBeginAddWikiPage);
            }
            if ((this.onEndAddWikiPageDelegate == null)) {
                this.onEndAddWikiPageDelegate = new EndOperationDelegate(this.OnEndAddWikiPage);
            }
            if ((this.onAddWikiPageCompletedDelegate == null)) {
                this.onAddWikiPageCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnAddWikiPageCompleted);
            }
            // Packing order must match the three string reads in OnBeginAddWikiPage.
            base.InvokeAsync(this.onBeginAddWikiPageDelegate, new object[] {
                        strListName,
                        listRelPageUrl,
                        wikiContent}, this.onEndAddWikiPageDelegate, this.onAddWikiPageCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Forwards the wiki page request message to the channel proxy.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginAddWikiPage(Prirador.SharePoint.GanttView.Services.Lists.AddWikiPageRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginAddWikiPage(request, callback, asyncState);
        }
        
        /// <summary>
        /// Body field names follow the parameter names, including strListName rather than the
        /// listName used by the other operations.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult OnBeginAddWikiPage(string strListName, string listRelPageUrl, string wikiContent, System.AsyncCallback callback, object asyncState) {
            Prirador.SharePoint.GanttView.Services.Lists.AddWikiPageRequest inValue = new Prirador.SharePoint.GanttView.Services.Lists.AddWikiPageRequest();
            inValue.Body = new Prirador.SharePoint.GanttView.Services.Lists.AddWikiPageRequestBody();
            inValue.Body.strListName = strListName;
            inValue.Body.listRelPageUrl = listRelPageUrl;
            inValue.Body.wikiContent = wikiContent;
            return ((Prirador.SharePoint.GanttView.Services.Lists.ListsSoap)(this)).BeginAddWikiPage(inValue, callback, asyncState);
        }
        
        /// <summary>
        /// Returns the whole AddWikiPageResponse for the private overload below.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Prirador.SharePoint.GanttView.Services.Lists.AddWikiPageResponse ListsSoap.EndAddWikiPage(System.IAsyncResult result) {
            return base.Channel.EndAddWikiPage(result);
        }
        
        /// <summary>
        /// Ends the call through the interface and returns AddWikiPageResult as an XElement.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndAddWikiPage(System.IAsyncResult result) {
            Prirador.SharePoint.GanttView.Services.Lists.AddWikiPageResponse retVal = ((Prirador.SharePoint.GanttView.Services.Lists.ListsSoap)(this)).EndAddWikiPage(result);
            return retVal.Body.AddWikiPageResult;
        }
        
        /// <summary>
        /// Begin step for GetVersionCollection, reading three string slots: strlistID,
        /// strlistItemID and strFieldName. As with AddWikiPage, a swap among them is not caught at
        /// runtime.
        /// </summary>
        private System.IAsyncResult OnBeginGetVersionCollection(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string strlistID = ((string)(inValues[0]));
            string strlistItemID = ((string)(inValues[1]));
            string strFieldName = ((string)(inValues[2]));
            return this.OnBeginGetVersionCollection(strlistID, strlistItemID, strFieldName, callback, asyncState);
        }
        
        /// <summary>
        /// Boxes the XElement version data at index 0.
        /// </summary>
        private object[] OnEndGetVersionCollection(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetVersionCollection(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// Raises GetVersionCollectionCompleted when a handler is attached.
        /// </summary>
        private void OnGetVersionCollectionCompleted(object state) {
            if ((this.GetVersionCollectionCompleted != null)) {
                System.ServiceModel.ClientBase<Prirador.SharePoint.GanttView.Services.Lists.ListsSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<Prirador.SharePoint.GanttView.Services.Lists.ListsSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetVersionCollectionCompleted(this, new GetVersionCollectionCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Overload without a state object; forwards with userState null.
        /// </summary>
        public void GetVersionCollectionAsync(string strlistID, string strlistItemID, string strFieldName) {
            this.GetVersionCollectionAsync(strlistID, strlistItemID, strFieldName, null);
        }
        
        /// <summary>
        /// Starts the version query; the typed result arrives through
        /// GetVersionCollectionCompleted.
        /// </summary>
        public void GetVersionCollectionAsync(string strlistID, string strlistItemID, string strFieldName, object userState) {
            if ((this.onBeginGetVersionCollectionDelegate == null)) {
                this.onBeginGetVersionCollectionDelegate = new BeginOperationDelegate(this.OnBeginGetVersionCollection);
            }
            if ((this.onEndGetVersionCollectionDelegate == null)) {
                this.onEndGetVersionCollectionDelegate = new EndOperationDelegate(this.OnEndGetVersionCollection);
            }
            if ((this.onGetVersionCollectionCompletedDelegate == null)) {
                this.onGetVersionCollectionCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetVersionCollectionCompleted);
            }
            // strlistID at 0, strlistItemID at 1, strFieldName at 2, matching the begin step's
            // reads.
            base.InvokeAsync(this.onBeginGetVersionCollectionDelegate, new object[] {
                        strlistID,
                        strlistItemID,
                        strFieldName}, this.onEndGetVersionCollectionDelegate, this.onGetVersionCollectionCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Forwards the version request message to the channel unchanged.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginGetVersionCollection(Prirador.SharePoint.GanttView.Services.Lists.GetVersionCollectionRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetVersionCollection(request, callback, asyncState);
        }
        
        /// <summary>
        /// Copies the three identifiers into the request Body and starts the call through the
        /// interface.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult OnBeginGetVersionCollection(string strlistID, string strlistItemID, string strFieldName, System.AsyncCallback callback, object asyncState) {
            Prirador.SharePoint.GanttView.Services.Lists.GetVersionCollectionRequest inValue = new Prirador.SharePoint.GanttView.Services.Lists.GetVersionCollectionRequest();
            inValue.Body = new Prirador.SharePoint.GanttView.Services.Lists.GetVersionCollectionRequestBody();
            inValue.Body.strlistID = strlistID;
            inValue.Body.strlistItemID = strlistItemID;
            inValue.Body.strFieldName = strFieldName;
            return ((Prirador.SharePoint.GanttView.Services.Lists.ListsSoap)(this)).BeginGetVersionCollection(inValue, callback, asyncState);
        }
        
        /// <summary>
        /// Returns the full response message; the private overload unwraps it.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Prirador.SharePoint.GanttView.Services.Lists.GetVersionCollectionResponse ListsSoap.EndGetVersionCollection(System.IAsyncResult result) {
            return base.Channel.EndGetVersionCollection(result);
        }
        
        /// <summary>
        /// Ends the version query and returns only GetVersionCollectionResult.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetVersionCollection(System.IAsyncResult result) {
            Prirador.SharePoint.GanttView.Services.Lists.GetVersionCollectionResponse retVal = ((Prirador.SharePoint.GanttView.Services.Lists.ListsSoap)(this)).EndGetVersionCollection(result);
            return retVal.Body.GetVersionCollectionResult;
        }
        
        /// <summary>
        /// Begin step for AddAttachment: listName, listItemID and fileName are strings at 0 to 2,
        /// and the file bytes are last at index 3 as byte[].
        /// </summary>
        private System.IAsyncResult OnBeginAddAttachment(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string listItemID = ((string)(inValues[1]));
            string fileName = ((string)(inValues[2]));
            byte[] attachment = ((byte[])(inValues[3]));
            return this.OnBeginAddAttachment(listName, listItemID, fileName, attachment, callback, asyncState);
        }
        
        /// <summary>
        /// Unlike the other end steps, this result is a string rather than an XElement; it is still
        /// boxed at index 0.
        /// </summary>
        private object[] OnEndAddAttachment(System.IAsyncResult result) {
            string retVal = this.EndAddAttachment(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// Raises AddAttachmentCompleted when a handler is attached.
        /// </summary>
        private void OnAddAttachmentCompleted(object state) {
            if ((this.AddAttachmentCompleted != null)) {
                System.ServiceModel.ClientBase<Prirador.SharePoint.GanttView.Services.Lists.ListsSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<Prirador.SharePoint.GanttView.Services.Lists.ListsSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.AddAttachmentCompleted(this, new AddAttachmentCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Overload without a state object; forwards with userState null.
        /// </summary>
        public void AddAttachmentAsync(string listName, string listItemID, string fileName, byte[] attachment) {
            this.AddAttachmentAsync(listName, listItemID, fileName, attachment, null);
        }
        
        /// <summary>
        /// Starts the attachment upload. The byte array is passed by reference, and the string
        /// result arrives through AddAttachmentCompleted.
        /// </summary>
        public void AddAttachmentAsync(string listName, string listItemID, string fileName, byte[] attachment, object userState) {
            if ((this.onBeginAddAttachmentDelegate == null)) {
                this.onBeginAddAttachmentDelegate = new BeginOperationDelegate(this.OnBeginAddAttachment);
            }
            if ((this.onEndAddAttachmentDelegate == null)) {
                this.onEndAddAttachmentDelegate = new EndOperationDelegate(this.OnEndAddAttachment);
            }
            if ((this.onAddAttachmentCompletedDelegate == null)) {
                this.onAddAttachmentCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnAddAttachmentCompleted);
            }
            // Four values, with the bytes last, in the order OnBeginAddAttachment reads them.
            base.InvokeAsync(this.onBeginAddAttachmentDelegate, new object[] {
                        listName,
                        listItemID,
                        fileName,
                        attachment}, this.onEndAddAttachmentDelegate, this.onAddAttachmentCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Forwards the attachment request message to the channel proxy.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginAddAttachment(Prirador.SharePoint.GanttView.Services.Lists.AddAttachmentRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginAddAttachment(request, callback, asyncState);
        }
        
        /// <summary>
        /// Places all four values in the request Body and starts the call through the interface.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult OnBeginAddAttachment(string listName, string listItemID, string fileName, byte[] attachment, System.AsyncCallback callback, object asyncState) {
            Prirador.SharePoint.GanttView.Services.Lists.AddAttachmentRequest inValue = new Prirador.SharePoint.GanttView.Services.Lists.AddAttachmentRequest();
            inValue.Body = new Prirador.SharePoint.GanttView.Services.Lists.AddAttachmentRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.listItemID = listItemID;
            inValue.Body.fileName = fileName;
            inValue.Body.attachment = attachment;
            return ((Prirador.SharePoint.GanttView.Services.Lists.ListsSoap)(this)).BeginAddAttachment(inValue, callback, asyncState);
        }
        
        /// <summary>
        /// Returns the whole AddAttachmentResponse for unwrapping below.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Prirador.SharePoint.GanttView.Services.Lists.AddAttachmentResponse ListsSoap.EndAddAttachment(System.IAsyncResult result) {
            return base.Channel.EndAddAttachment(result);
        }
        
        /// <summary>
        /// Ends the upload and returns AddAttachmentResult as a string.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private string EndAddAttachment(System.IAsyncResult result) {
            Prirador.SharePoint.GanttView.Services.Lists.AddAttachmentResponse retVal = ((Prirador.SharePoint.GanttView.Services.Lists.ListsSoap)(this)).EndAddAttachment(result);
            return retVal.Body.AddAttachmentResult;
        }
        
        /// <summary>
        /// Forwards the attachment collection request message to the channel unchanged.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginGetAttachmentCollection(Prirador.SharePoint.GanttView.Services.Lists.GetAttachmentCollectionRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetAttachmentCollection(request, callback, asyncState);
        }
        
        /// <summary>
        /// Builds GetAttachmentCollectionRequest from listName and listItemID; it is reached from
        /// the array-unpacking overload further down.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult OnBeginGetAttachmentCollection(string listName, string listItemID, System.AsyncCallback callback, object asyncState) {
            Prirador.SharePoint.GanttView.Services.Lists.GetAttachmentCollectionRequest inValue = new Prirador.SharePoint.GanttView.Services.Lists.GetAttachmentCollectionRequest();
            inValue.Body = new Prirador.SharePoint.GanttView.Services.Lists.GetAttachmentCollectionRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.listItemID = listItemID;
            return ((Prirador.SharePoint.GanttView.Services.Lists.ListsSoap)(this)).BeginGetAttachmentCollection(inValue, callback, asyncState);
        }
        
        /// <summary>
        /// Returns the full response message; the private overload below extracts the payload.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        Prirador.SharePoint.GanttView.Services.Lists.GetAttachmentCollectionResponse ListsSoap.EndGetAttachmentCollection(System.IAsyncResult result) {
            return base.Channel.EndGetAttachmentCollection(result);
        }
        
        /// <summary>
        /// Ends the call through the interface and returns only GetAttachmentCollectionResult.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetAttachmentCollection(System.IAsyncResult result) {
            Prirador.SharePoint.GanttView.Services.Lists.GetAttachmentCollectionResponse retVal = ((Prirador.SharePoint.GanttView.Services.Lists.ListsSoap)(this)).EndGetAttachmentCollection(result);
            return retVal.Body.GetAttachmentCollectionResult;
        }
        
        /// <summary>
        /// Begin step for the attachment collection. It reads two string slots, listName then
        /// listItemID, and passes them to the typed overload above.
        /// </summary>
        private System.IAsyncResult OnBeginGetAttachmentCollection(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string listItemID = ((string)(inValues[1]));
            return this.OnBeginGetAttachmentCollection(listName, listItemID, callback, asyncState);
        }
        
        /// <summary>
        /// Boxes the XElement returned by EndGetAttachmentCollection at index 0, the same shape as
        /// the other end steps.
        /// </summary>
        private object[] OnEndGetAttachmentCollection(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetAttachmentCollection(result);
            return new object[] {
                    retVal};
        }
    }
}
