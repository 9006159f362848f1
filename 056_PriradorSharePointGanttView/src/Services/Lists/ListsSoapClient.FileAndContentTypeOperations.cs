/*
 * Turns several remote list-service calls (attachments, file check-out and check-in, and content
 * types) into an event-based async API on top of WCF's ClientBase. Each public *Async method
 * lazily caches three delegates in fields, packs its arguments into an object array, and passes
 * everything to InvokeAsync. The begin handler unpacks that array by position and calls a private
 * Begin overload, which wraps the arguments in a request message and sends it through
 * base.Channel. When the call finishes, the end handler unwraps the response body into a result
 * array. The matching On*Completed callback then raises the public event. The array order written
 * by each *Async method must match the indexes its On*Begin handler reads; a mismatch shows up as
 * a wrong argument or an InvalidCastException.
 */
namespace Prirador.SharePoint.GanttView.Services.Lists {
    
    
    public partial class ListsSoapClient : System.ServiceModel.ClientBase<ListsSoap>, ListsSoap {
        
        /// <summary>
        /// InvokeAsync posts this callback once the attachment-collection call finishes. With no
        /// subscribers the outcome is dropped silently, including any error stored in the
        /// arguments.
        /// </summary>
        private void OnGetAttachmentCollectionCompleted(object state) {
			if ((this.GetAttachmentCollectionCompleted != null)) {
				// The cast depends on InvokeAsync passing its own completed-event arguments as the
				// state object. Invoking this callback with anything else throws
				// InvalidCastException.
				InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                // e.Results is passed on unchanged, so the event arguments receive the array the
                // end handler produced. e.UserState returns whatever the caller gave the *Async
                // overload, which lets overlapping calls be told apart.
                this.GetAttachmentCollectionCompleted(this, new GetAttachmentCollectionCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Passes null as userState. If two of these calls are in flight at once, their completions
        /// cannot be distinguished by state.
        /// </summary>
        public void GetAttachmentCollectionAsync(string listName, string listItemID) {
            this.GetAttachmentCollectionAsync(listName, listItemID, null);
        }

        /// <summary>
        /// The three handler delegates are created once and kept in fields, so later calls reuse
        /// them instead of allocating new ones.
        /// </summary>
        public void GetAttachmentCollectionAsync(string listName, string listItemID, object userState) {
            // This check-then-assign has no lock. Two threads racing here may each build a
            // delegate, and the last write wins. Both delegates target the same method, so the
            // behaviour is the same either way.
            if ((this.onBeginGetAttachmentCollectionDelegate == null)) {
                this.onBeginGetAttachmentCollectionDelegate = new BeginOperationDelegate(this.OnBeginGetAttachmentCollection);
            }
            if ((this.onEndGetAttachmentCollectionDelegate == null)) {
                this.onEndGetAttachmentCollectionDelegate = new EndOperationDelegate(this.OnEndGetAttachmentCollection);
            }
            if ((this.onGetAttachmentCollectionCompletedDelegate == null)) {
                this.onGetAttachmentCollectionCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetAttachmentCollectionCompleted);
            }
            // InvokeAsync calls the begin delegate with this array, calls the end delegate when
            // the channel reports completion, and posts the completed delegate through the
            // synchronization context captured for the call. The order (listName, then listItemID)
            // is fixed by position.
            base.InvokeAsync(this.onBeginGetAttachmentCollectionDelegate, new object[] {
                        listName,
                        listItemID}, this.onEndGetAttachmentCollectionDelegate, this.onGetAttachmentCollectionCompletedDelegate, userState);
        }

        /// <summary>
        /// This explicit interface member forwards the wrapped request to base.Channel. In
        /// ClientBase, reading Channel creates the underlying channel on first use.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.IAsyncResult ListsSoap.BeginDeleteAttachment(DeleteAttachmentRequest request, global::System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginDeleteAttachment(request, callback, asyncState);
        }

        /// <summary>
        /// Converts plain arguments into the message-contract request. A new Body object is created
        /// per call, so no field values carry over from an earlier request.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private global::System.IAsyncResult BeginDeleteAttachment(string listName, string listItemID, string url, global::System.AsyncCallback callback, object asyncState) {
            DeleteAttachmentRequest inValue = new DeleteAttachmentRequest();
            inValue.Body = new DeleteAttachmentRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.listItemID = listItemID;
            inValue.Body.url = url;
            // The cast to ListsSoap is required. The forwarding Begin method is an explicit
            // interface implementation, so it can only be reached through the interface type, not
            // through the private overload of the same name.
            return ((ListsSoap)(this)).BeginDeleteAttachment(inValue, callback, asyncState);
        }

        /// <summary>
        /// Returns the whole response wrapper. The private End overload below decides what part of
        /// it, if anything, reaches callers.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        DeleteAttachmentResponse ListsSoap.EndDeleteAttachment(global::System.IAsyncResult result) {
            return base.Channel.EndDeleteAttachment(result);
        }

        /// <summary>
        /// The response is discarded because delete has no result to report. The call still
        /// matters: calling End is what completes the async operation and rethrows any fault from
        /// the service.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private void EndDeleteAttachment(global::System.IAsyncResult result) {
            ((ListsSoap)(this)).EndDeleteAttachment(result);
        }

        /// <summary>
        /// Reads the arguments at indexes 0, 1 and 2, the same order DeleteAttachmentAsync writes
        /// them. A null entry casts to a null string without error.
        /// </summary>
        private global::System.IAsyncResult OnBeginDeleteAttachment(object[] inValues, global::System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string listItemID = ((string)(inValues[1]));
            string url = ((string)(inValues[2]));
            return this.BeginDeleteAttachment(listName, listItemID, url, callback, asyncState);
        }

        /// <summary>
        /// Returns null instead of an array because there is no result. The completed handler below
        /// builds plain AsyncCompletedEventArgs and never reads Results.
        /// </summary>
        private object[] OnEndDeleteAttachment(global::System.IAsyncResult result) {
            // If the service returned a fault, the exception is thrown here. InvokeAsync catches
            // it and reports it to the completed callback as e.Error.
            this.EndDeleteAttachment(result);
            return null;
        }

        /// <summary>
        /// Uses the base AsyncCompletedEventArgs instead of a result-carrying type, since
        /// OnEndDeleteAttachment returns no values.
        /// </summary>
        private void OnDeleteAttachmentCompleted(object state) {
			if ((this.DeleteAttachmentCompleted != null)) {
				InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.DeleteAttachmentCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Convenience overload that supplies a null userState.
        /// </summary>
        public void DeleteAttachmentAsync(string listName, string listItemID, string url) {
            this.DeleteAttachmentAsync(listName, listItemID, url, null);
        }

        /// <summary>
        /// Uses the same lazy delegate caching as the other *Async methods, with three fields owned
        /// by the delete operation.
        /// </summary>
        public void DeleteAttachmentAsync(string listName, string listItemID, string url, object userState) {
            if ((this.onBeginDeleteAttachmentDelegate == null)) {
                this.onBeginDeleteAttachmentDelegate = new BeginOperationDelegate(this.OnBeginDeleteAttachment);
            }
            if ((this.onEndDeleteAttachmentDelegate == null)) {
                this.onEndDeleteAttachmentDelegate = new EndOperationDelegate(this.OnEndDeleteAttachment);
            }
            if ((this.onDeleteAttachmentCompletedDelegate == null)) {
                this.onDeleteAttachmentCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnDeleteAttachmentCompleted);
            }
            // The order here is listName, listItemID, url, matching indexes 0 to 2 in
            // OnBeginDeleteAttachment.
            base.InvokeAsync(this.onBeginDeleteAttachmentDelegate, new object[] {
                        listName,
                        listItemID,
                        url}, this.onEndDeleteAttachmentDelegate, this.onDeleteAttachmentCompletedDelegate, userState);
        }

        /// <summary>
        /// Wraps the one-element result array from OnEndCheckOutFile in
        /// CheckOutFileCompletedEventArgs. This is skipped when no handler is attached.
        /// </summary>
        private void OnCheckOutFileCompleted(object state) {
			if ((this.CheckOutFileCompleted != null)) {
				InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.CheckOutFileCompleted(this, new CheckOutFileCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// All three values, including checkoutToLocal and lastmodified, are strings. This code
        /// does no parsing or formatting; the text goes into the request body exactly as given.
        /// </summary>
        public void CheckOutFileAsync(string pageUrl, string checkoutToLocal, string lastmodified) {
            this.CheckOutFileAsync(pageUrl, checkoutToLocal, lastmodified, null);
        }

        /// <summary>
        /// The delegate fields are specific to check-out, so this operation's handlers never mix
        /// with those of other operations.
        /// </summary>
        public void CheckOutFileAsync(string pageUrl, string checkoutToLocal, string lastmodified, object userState) {
            if ((this.onBeginCheckOutFileDelegate == null)) {
                this.onBeginCheckOutFileDelegate = new BeginOperationDelegate(this.OnBeginCheckOutFile);
            }
            if ((this.onEndCheckOutFileDelegate == null)) {
                this.onEndCheckOutFileDelegate = new EndOperationDelegate(this.OnEndCheckOutFile);
            }
            if ((this.onCheckOutFileCompletedDelegate == null)) {
                this.onCheckOutFileCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnCheckOutFileCompleted);
            }
            // Array order is pageUrl, checkoutToLocal, lastmodified. OnBeginCheckOutFile reads
            // them back at indexes 0, 1 and 2.
            base.InvokeAsync(this.onBeginCheckOutFileDelegate, new object[] {
                        pageUrl,
                        checkoutToLocal,
                        lastmodified}, this.onEndCheckOutFileDelegate, this.onCheckOutFileCompletedDelegate, userState);
        }

        /// <summary>
        /// A pass-through to the channel proxy. The private overload reaches it by casting this to
        /// ListsSoap.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.IAsyncResult ListsSoap.BeginCheckOutFile(CheckOutFileRequest request, global::System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginCheckOutFile(request, callback, asyncState);
        }

        /// <summary>
        /// Copies the three strings into a fresh request body and starts the call. The returned
        /// IAsyncResult is what InvokeAsync later gives to the end handler.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private global::System.IAsyncResult BeginCheckOutFile(string pageUrl, string checkoutToLocal, string lastmodified, global::System.AsyncCallback callback, object asyncState) {
            CheckOutFileRequest inValue = new CheckOutFileRequest();
            inValue.Body = new CheckOutFileRequestBody();
            inValue.Body.pageUrl = pageUrl;
            inValue.Body.checkoutToLocal = checkoutToLocal;
            inValue.Body.lastmodified = lastmodified;
            return ((ListsSoap)(this)).BeginCheckOutFile(inValue, callback, asyncState);
        }

        /// <summary>
        /// Returns the unwrapped response message. Service faults surface when this End call runs.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        CheckOutFileResponse ListsSoap.EndCheckOutFile(global::System.IAsyncResult result) {
            return base.Channel.EndCheckOutFile(result);
        }

        /// <summary>
        /// Pulls the bool out of Body.CheckOutFileResult. Any exception thrown here, such as a
        /// service fault, ends up as the completed event's Error.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private bool EndCheckOutFile(global::System.IAsyncResult result) {
            CheckOutFileResponse retVal = ((ListsSoap)(this)).EndCheckOutFile(result);
            return retVal.Body.CheckOutFileResult;
        }

        /// <summary>
        /// Unpacks the three strings by position. Reordering them here without changing
        /// CheckOutFileAsync would send values in the wrong fields.
        /// </summary>
        private global::System.IAsyncResult OnBeginCheckOutFile(object[] inValues, global::System.AsyncCallback callback, object asyncState) {
            string pageUrl = ((string)(inValues[0]));
            string checkoutToLocal = ((string)(inValues[1]));
            string lastmodified = ((string)(inValues[2]));
            return this.BeginCheckOutFile(pageUrl, checkoutToLocal, lastmodified, callback, asyncState);
        }

        /// <summary>
        /// Boxes the bool into a one-element array. For example, a service result of true becomes
        /// Results = { true }, which the completed handler passes on unchanged.
        /// </summary>
        private object[] OnEndCheckOutFile(global::System.IAsyncResult result) {
            bool retVal = this.EndCheckOutFile(result);
            return new object[] {
                    retVal};
        }

        /// <summary>
        /// Raises UndoCheckOutCompleted with the results array from OnEndUndoCheckOut. Nothing is
        /// raised when there are no subscribers.
        /// </summary>
        private void OnUndoCheckOutCompleted(object state) {
			if ((this.UndoCheckOutCompleted != null)) {
				InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.UndoCheckOutCompleted(this, new UndoCheckOutCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Passes a null userState to the full overload.
        /// </summary>
        public void UndoCheckOutAsync(string pageUrl) {
            this.UndoCheckOutAsync(pageUrl, null);
        }

        /// <summary>
        /// Only one argument, pageUrl, is sent. It still goes through the object array because
        /// InvokeAsync accepts arguments only in that form.
        /// </summary>
        public void UndoCheckOutAsync(string pageUrl, object userState) {
            if ((this.onBeginUndoCheckOutDelegate == null)) {
                this.onBeginUndoCheckOutDelegate = new BeginOperationDelegate(this.OnBeginUndoCheckOut);
            }
            if ((this.onEndUndoCheckOutDelegate == null)) {
                this.onEndUndoCheckOutDelegate = new EndOperationDelegate(this.OnEndUndoCheckOut);
            }
            if ((this.onUndoCheckOutCompletedDelegate == null)) {
                this.onUndoCheckOutCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnUndoCheckOutCompleted);
            }
            // A one-element array holding pageUrl, read back at index 0 by OnBeginUndoCheckOut.
            base.InvokeAsync(this.onBeginUndoCheckOutDelegate, new object[] {
                        pageUrl}, this.onEndUndoCheckOutDelegate, this.onUndoCheckOutCompletedDelegate, userState);
        }

        /// <summary>
        /// Forwards the undo request to the channel unchanged.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.IAsyncResult ListsSoap.BeginUndoCheckOut(UndoCheckOutRequest request, global::System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginUndoCheckOut(request, callback, asyncState);
        }

        /// <summary>
        /// Builds the request, with pageUrl as the only body field, and sends it through the
        /// explicit interface member.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private global::System.IAsyncResult BeginUndoCheckOut(string pageUrl, global::System.AsyncCallback callback, object asyncState) {
            UndoCheckOutRequest inValue = new UndoCheckOutRequest();
            inValue.Body = new UndoCheckOutRequestBody();
            inValue.Body.pageUrl = pageUrl;
            return ((ListsSoap)(this)).BeginUndoCheckOut(inValue, callback, asyncState);
        }

        /// <summary>
        /// Returns the raw undo response wrapper to the private End overload.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        UndoCheckOutResponse ListsSoap.EndUndoCheckOut(global::System.IAsyncResult result) {
            return base.Channel.EndUndoCheckOut(result);
        }

        /// <summary>
        /// Unwraps the bool from Body.UndoCheckOutResult.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private bool EndUndoCheckOut(global::System.IAsyncResult result) {
            UndoCheckOutResponse retVal = ((ListsSoap)(this)).EndUndoCheckOut(result);
            return retVal.Body.UndoCheckOutResult;
        }

        /// <summary>
        /// Casts index 0 back to a string. This must stay in step with the array built in
        /// UndoCheckOutAsync.
        /// </summary>
        private global::System.IAsyncResult OnBeginUndoCheckOut(object[] inValues, global::System.AsyncCallback callback, object asyncState) {
            string pageUrl = ((string)(inValues[0]));
            return this.BeginUndoCheckOut(pageUrl, callback, asyncState);
        }

        /// <summary>
        /// Packs the bool result as the only element of the results array.
        /// </summary>
        private object[] OnEndUndoCheckOut(global::System.IAsyncResult result) {
            bool retVal = this.EndUndoCheckOut(result);
            return new object[] {
                    retVal};
        }

        /// <summary>
        /// Turns the completed state into CheckInFileCompletedEventArgs, and only when a handler is
        /// attached.
        /// </summary>
        private void OnCheckInFileCompleted(object state) {
			if ((this.CheckInFileCompleted != null)) {
				InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.CheckInFileCompleted(this, new CheckInFileCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// CheckinType is passed as a string. This code does not check or restrict its value.
        /// </summary>
        public void CheckInFileAsync(string pageUrl, string comment, string CheckinType) {
            this.CheckInFileAsync(pageUrl, comment, CheckinType, null);
        }

        /// <summary>
        /// Lazily creates and caches the check-in begin, end and completed delegates before handing
        /// them to InvokeAsync.
        /// </summary>
        public void CheckInFileAsync(string pageUrl, string comment, string CheckinType, object userState) {
            if ((this.onBeginCheckInFileDelegate == null)) {
                this.onBeginCheckInFileDelegate = new BeginOperationDelegate(this.OnBeginCheckInFile);
            }
            if ((this.onEndCheckInFileDelegate == null)) {
                this.onEndCheckInFileDelegate = new EndOperationDelegate(this.OnEndCheckInFile);
            }
            if ((this.onCheckInFileCompletedDelegate == null)) {
                this.onCheckInFileCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnCheckInFileCompleted);
            }
            // Order is pageUrl, comment, CheckinType, matching indexes 0 to 2 in
            // OnBeginCheckInFile.
            base.InvokeAsync(this.onBeginCheckInFileDelegate, new object[] {
                        pageUrl,
                        comment,
                        CheckinType}, this.onEndCheckInFileDelegate, this.onCheckInFileCompletedDelegate, userState);
        }

        /// <summary>
        /// Explicit interface member that sends the check-in request over base.Channel.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.IAsyncResult ListsSoap.BeginCheckInFile(CheckInFileRequest request, global::System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginCheckInFile(request, callback, asyncState);
        }

        /// <summary>
        /// Copies pageUrl, comment and CheckinType into a new request body. A null comment is
        /// stored as null.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private global::System.IAsyncResult BeginCheckInFile(string pageUrl, string comment, string CheckinType, global::System.AsyncCallback callback, object asyncState) {
            CheckInFileRequest inValue = new CheckInFileRequest();
            inValue.Body = new CheckInFileRequestBody();
            inValue.Body.pageUrl = pageUrl;
            inValue.Body.comment = comment;
            inValue.Body.CheckinType = CheckinType;
            return ((ListsSoap)(this)).BeginCheckInFile(inValue, callback, asyncState);
        }

        /// <summary>
        /// Hands back the check-in response message. Any fault is raised during this call.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        CheckInFileResponse ListsSoap.EndCheckInFile(global::System.IAsyncResult result) {
            return base.Channel.EndCheckInFile(result);
        }

        /// <summary>
        /// Returns Body.CheckInFileResult, the bool the service reported.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private bool EndCheckInFile(global::System.IAsyncResult result) {
            CheckInFileResponse retVal = ((ListsSoap)(this)).EndCheckInFile(result);
            return retVal.Body.CheckInFileResult;
        }

        /// <summary>
        /// Reads the three strings back by index, in the order CheckInFileAsync wrote them.
        /// </summary>
        private global::System.IAsyncResult OnBeginCheckInFile(object[] inValues, global::System.AsyncCallback callback, object asyncState) {
            string pageUrl = ((string)(inValues[0]));
            string comment = ((string)(inValues[1]));
            string CheckinType = ((string)(inValues[2]));
            return this.BeginCheckInFile(pageUrl, comment, CheckinType, callback, asyncState);
        }

        /// <summary>
        /// Wraps the bool in a one-element array for InvokeAsync to pass to the completed callback.
        /// </summary>
        private object[] OnEndCheckInFile(global::System.IAsyncResult result) {
            bool retVal = this.EndCheckInFile(result);
            return new object[] {
                    retVal};
        }

        /// <summary>
        /// Raises GetListContentTypesCompleted with the XElement result array. Nothing happens if
        /// no handler is subscribed.
        /// </summary>
        private void OnGetListContentTypesCompleted(object state) {
			if ((this.GetListContentTypesCompleted != null)) {
				InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetListContentTypesCompleted(this, new GetListContentTypesCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Passes a null userState to the full overload.
        /// </summary>
        public void GetListContentTypesAsync(string listName, string contentTypeId) {
            this.GetListContentTypesAsync(listName, contentTypeId, null);
        }

        /// <summary>
        /// Caches this operation's three delegates on first use and then starts the call.
        /// </summary>
        public void GetListContentTypesAsync(string listName, string contentTypeId, object userState) {
            if ((this.onBeginGetListContentTypesDelegate == null)) {
                this.onBeginGetListContentTypesDelegate = new BeginOperationDelegate(this.OnBeginGetListContentTypes);
            }
            if ((this.onEndGetListContentTypesDelegate == null)) {
                this.onEndGetListContentTypesDelegate = new EndOperationDelegate(this.OnEndGetListContentTypes);
            }
            if ((this.onGetListContentTypesCompletedDelegate == null)) {
                this.onGetListContentTypesCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetListContentTypesCompleted);
            }
            // Array order is listName, then contentTypeId.
            base.InvokeAsync(this.onBeginGetListContentTypesDelegate, new object[] {
                        listName,
                        contentTypeId}, this.onEndGetListContentTypesDelegate, this.onGetListContentTypesCompletedDelegate, userState);
        }

        /// <summary>
        /// Forwards the content-types request to the channel.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.IAsyncResult ListsSoap.BeginGetListContentTypes(GetListContentTypesRequest request, global::System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetListContentTypes(request, callback, asyncState);
        }

        /// <summary>
        /// Builds the request body from listName and contentTypeId.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private global::System.IAsyncResult BeginGetListContentTypes(string listName, string contentTypeId, global::System.AsyncCallback callback, object asyncState) {
            GetListContentTypesRequest inValue = new GetListContentTypesRequest();
            inValue.Body = new GetListContentTypesRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            return ((ListsSoap)(this)).BeginGetListContentTypes(inValue, callback, asyncState);
        }

        /// <summary>
        /// Returns the raw response for the content-types call.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListContentTypesResponse ListsSoap.EndGetListContentTypes(global::System.IAsyncResult result) {
            return base.Channel.EndGetListContentTypes(result);
        }

        /// <summary>
        /// The result is an XElement taken directly from Body.GetListContentTypesResult. This code
        /// does not parse or check its shape.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetListContentTypes(global::System.IAsyncResult result) {
            GetListContentTypesResponse retVal = ((ListsSoap)(this)).EndGetListContentTypes(result);
            return retVal.Body.GetListContentTypesResult;
        }

        /// <summary>
        /// Unpacks listName and contentTypeId from indexes 0 and 1.
        /// </summary>
        private global::System.IAsyncResult OnBeginGetListContentTypes(object[] inValues, global::System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string contentTypeId = ((string)(inValues[1]));
            return this.BeginGetListContentTypes(listName, contentTypeId, callback, asyncState);
        }

        /// <summary>
        /// Places the returned XElement, which may be null, as the only element of the results
        /// array.
        /// </summary>
        private object[] OnEndGetListContentTypes(global::System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetListContentTypes(result);
            return new object[] {
                    retVal};
        }

        /// <summary>
        /// Wraps the results array in GetListContentTypesAndPropertiesCompletedEventArgs for any
        /// subscribers.
        /// </summary>
        private void OnGetListContentTypesAndPropertiesCompleted(object state) {
			if ((this.GetListContentTypesAndPropertiesCompleted != null)) {
				InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetListContentTypesAndPropertiesCompleted(this, new GetListContentTypesAndPropertiesCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// The only operation here that takes a bool argument. It still passes through unchanged to
        /// the full overload along with a null userState.
        /// </summary>
        public void GetListContentTypesAndPropertiesAsync(string listName, string contentTypeId, string propertyPrefix, bool includeWebProperties) {
            this.GetListContentTypesAndPropertiesAsync(listName, contentTypeId, propertyPrefix, includeWebProperties, null);
        }

        /// <summary>
        /// Uses the same cached-delegate pattern. The bool will be boxed when it is placed in the
        /// object array.
        /// </summary>
        public void GetListContentTypesAndPropertiesAsync(string listName, string contentTypeId, string propertyPrefix, bool includeWebProperties, object userState) {
            if ((this.onBeginGetListContentTypesAndPropertiesDelegate == null)) {
                this.onBeginGetListContentTypesAndPropertiesDelegate = new BeginOperationDelegate(this.OnBeginGetListContentTypesAndProperties);
            }
            if ((this.onEndGetListContentTypesAndPropertiesDelegate == null)) {
                this.onEndGetListContentTypesAndPropertiesDelegate = new EndOperationDelegate(this.OnEndGetListContentTypesAndProperties);
            }
            if ((this.onGetListContentTypesAndPropertiesCompletedDelegate == null)) {
                this.onGetListContentTypesAndPropertiesCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetListContentTypesAndPropertiesCompleted);
            }
            // Four entries: listName, contentTypeId, propertyPrefix, and the boxed
            // includeWebProperties at index 3.
            base.InvokeAsync(this.onBeginGetListContentTypesAndPropertiesDelegate, new object[] {
                        listName,
                        contentTypeId,
                        propertyPrefix,
                        includeWebProperties}, this.onEndGetListContentTypesAndPropertiesDelegate, this.onGetListContentTypesAndPropertiesCompletedDelegate, userState);
        }

        /// <summary>
        /// Forwards the request to the channel proxy.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.IAsyncResult ListsSoap.BeginGetListContentTypesAndProperties(GetListContentTypesAndPropertiesRequest request, global::System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetListContentTypesAndProperties(request, callback, asyncState);
        }

        /// <summary>
        /// Sets four body fields, including the bool includeWebProperties, on a fresh request body.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private global::System.IAsyncResult BeginGetListContentTypesAndProperties(string listName, string contentTypeId, string propertyPrefix, bool includeWebProperties, global::System.AsyncCallback callback, object asyncState) {
            GetListContentTypesAndPropertiesRequest inValue = new GetListContentTypesAndPropertiesRequest();
            inValue.Body = new GetListContentTypesAndPropertiesRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.propertyPrefix = propertyPrefix;
            inValue.Body.includeWebProperties = includeWebProperties;
            return ((ListsSoap)(this)).BeginGetListContentTypesAndProperties(inValue, callback, asyncState);
        }

        /// <summary>
        /// Returns the response wrapper. The caller unwraps it.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListContentTypesAndPropertiesResponse ListsSoap.EndGetListContentTypesAndProperties(global::System.IAsyncResult result) {
            return base.Channel.EndGetListContentTypesAndProperties(result);
        }

        /// <summary>
        /// Returns Body.GetListContentTypesAndPropertiesResult as an XElement.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetListContentTypesAndProperties(global::System.IAsyncResult result) {
            GetListContentTypesAndPropertiesResponse retVal = ((ListsSoap)(this)).EndGetListContentTypesAndProperties(result);
            return retVal.Body.GetListContentTypesAndPropertiesResult;
        }

        /// <summary>
        /// Index 3 is unboxed with a (bool) cast. If it held null or a non-bool, this would throw,
        /// which is why the order in the *Async method matters.
        /// </summary>
        private global::System.IAsyncResult OnBeginGetListContentTypesAndProperties(object[] inValues, global::System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string contentTypeId = ((string)(inValues[1]));
            string propertyPrefix = ((string)(inValues[2]));
            bool includeWebProperties = ((bool)(inValues[3]));
            return this.BeginGetListContentTypesAndProperties(listName, contentTypeId, propertyPrefix, includeWebProperties, callback, asyncState);
        }

        /// <summary>
        /// Packs the XElement result as a single-element array.
        /// </summary>
        private object[] OnEndGetListContentTypesAndProperties(global::System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetListContentTypesAndProperties(result);
            return new object[] {
                    retVal};
        }

        /// <summary>
        /// Raises GetListContentTypeCompleted with the results array from OnEndGetListContentType,
        /// if anyone has subscribed.
        /// </summary>
        private void OnGetListContentTypeCompleted(object state) {
			if ((this.GetListContentTypeCompleted != null)) {
				InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetListContentTypeCompleted(this, new GetListContentTypeCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Supplies a null userState.
        /// </summary>
        public void GetListContentTypeAsync(string listName, string contentTypeId) {
            this.GetListContentTypeAsync(listName, contentTypeId, null);
        }

        /// <summary>
        /// Uses its own three delegate fields, separate from those of the plural
        /// GetListContentTypes operation.
        /// </summary>
        public void GetListContentTypeAsync(string listName, string contentTypeId, object userState) {
            if ((this.onBeginGetListContentTypeDelegate == null)) {
                this.onBeginGetListContentTypeDelegate = new BeginOperationDelegate(this.OnBeginGetListContentType);
            }
            if ((this.onEndGetListContentTypeDelegate == null)) {
                this.onEndGetListContentTypeDelegate = new EndOperationDelegate(this.OnEndGetListContentType);
            }
            if ((this.onGetListContentTypeCompletedDelegate == null)) {
                this.onGetListContentTypeCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetListContentTypeCompleted);
            }
            // Array order is listName, then contentTypeId.
            base.InvokeAsync(this.onBeginGetListContentTypeDelegate, new object[] {
                        listName,
                        contentTypeId}, this.onEndGetListContentTypeDelegate, this.onGetListContentTypeCompletedDelegate, userState);
        }

        /// <summary>
        /// Sends the single-content-type request through base.Channel.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.IAsyncResult ListsSoap.BeginGetListContentType(GetListContentTypeRequest request, global::System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetListContentType(request, callback, asyncState);
        }

        /// <summary>
        /// Wraps listName and contentTypeId in a new request body.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private global::System.IAsyncResult BeginGetListContentType(string listName, string contentTypeId, global::System.AsyncCallback callback, object asyncState) {
            GetListContentTypeRequest inValue = new GetListContentTypeRequest();
            inValue.Body = new GetListContentTypeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            return ((ListsSoap)(this)).BeginGetListContentType(inValue, callback, asyncState);
        }

        /// <summary>
        /// Returns the response message. This is where service faults surface.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListContentTypeResponse ListsSoap.EndGetListContentType(global::System.IAsyncResult result) {
            return base.Channel.EndGetListContentType(result);
        }

        /// <summary>
        /// Extracts the XElement from Body.GetListContentTypeResult.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetListContentType(global::System.IAsyncResult result) {
            GetListContentTypeResponse retVal = ((ListsSoap)(this)).EndGetListContentType(result);
            return retVal.Body.GetListContentTypeResult;
        }

        /// <summary>
        /// Reads listName and contentTypeId from indexes 0 and 1.
        /// </summary>
        private global::System.IAsyncResult OnBeginGetListContentType(object[] inValues, global::System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string contentTypeId = ((string)(inValues[1]));
            return this.BeginGetListContentType(listName, contentTypeId, callback, asyncState);
        }

        /// <summary>
        /// Returns the XElement in a one-element array for the completed event.
        /// </summary>
        private object[] OnEndGetListContentType(global::System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetListContentType(result);
            return new object[] {
                    retVal};
        }

        /// <summary>
        /// Wraps the string result array in CreateContentTypeCompletedEventArgs when a handler is
        /// attached.
        /// </summary>
        private void OnCreateContentTypeCompleted(object state) {
			if ((this.CreateContentTypeCompleted != null)) {
				InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.CreateContentTypeCompleted(this, new CreateContentTypeCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Passes every argument through along with a null userState. The XElement arguments are
        /// passed as references.
        /// </summary>
        public void CreateContentTypeAsync(string listName, string displayName, string parentType, System.Xml.Linq.XElement fields, System.Xml.Linq.XElement contentTypeProperties, string addToView) {
            this.CreateContentTypeAsync(listName, displayName, parentType, fields, contentTypeProperties, addToView, null);
        }

        /// <summary>
        /// The XElement arguments fields and contentTypeProperties go into the array, and later
        /// into the request body, as the same objects the caller passed. Nothing in this code
        /// copies them.
        /// </summary>
        public void CreateContentTypeAsync(string listName, string displayName, string parentType, System.Xml.Linq.XElement fields, System.Xml.Linq.XElement contentTypeProperties, string addToView, object userState) {
            if ((this.onBeginCreateContentTypeDelegate == null)) {
                this.onBeginCreateContentTypeDelegate = new BeginOperationDelegate(this.OnBeginCreateContentType);
            }
            if ((this.onEndCreateContentTypeDelegate == null)) {
                this.onEndCreateContentTypeDelegate = new EndOperationDelegate(this.OnEndCreateContentType);
            }
            if ((this.onCreateContentTypeCompletedDelegate == null)) {
                this.onCreateContentTypeCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnCreateContentTypeCompleted);
            }
            // Six entries in this order: listName, displayName, parentType, fields,
            // contentTypeProperties, addToView. OnBeginCreateContentType reads them back by these
            // indexes.
            base.InvokeAsync(this.onBeginCreateContentTypeDelegate, new object[] {
                        listName,
                        displayName,
                        parentType,
                        fields,
                        contentTypeProperties,
                        addToView}, this.onEndCreateContentTypeDelegate, this.onCreateContentTypeCompletedDelegate, userState);
        }

        /// <summary>
        /// Forwards the create request to the channel.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.IAsyncResult ListsSoap.BeginCreateContentType(CreateContentTypeRequest request, global::System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginCreateContentType(request, callback, asyncState);
        }

        /// <summary>
        /// Fills all six body fields from the arguments. The two XElement fields hold references to
        /// the caller's objects.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private global::System.IAsyncResult BeginCreateContentType(string listName, string displayName, string parentType, System.Xml.Linq.XElement fields, System.Xml.Linq.XElement contentTypeProperties, string addToView, global::System.AsyncCallback callback, object asyncState) {
            CreateContentTypeRequest inValue = new CreateContentTypeRequest();
            inValue.Body = new CreateContentTypeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.displayName = displayName;
            inValue.Body.parentType = parentType;
            inValue.Body.fields = fields;
            inValue.Body.contentTypeProperties = contentTypeProperties;
            inValue.Body.addToView = addToView;
            return ((ListsSoap)(this)).BeginCreateContentType(inValue, callback, asyncState);
        }

        /// <summary>
        /// Returns the raw create response.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        CreateContentTypeResponse ListsSoap.EndCreateContentType(global::System.IAsyncResult result) {
            return base.Channel.EndCreateContentType(result);
        }

        /// <summary>
        /// Returns Body.CreateContentTypeResult as a string.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private string EndCreateContentType(global::System.IAsyncResult result) {
            CreateContentTypeResponse retVal = ((ListsSoap)(this)).EndCreateContentType(result);
            return retVal.Body.CreateContentTypeResult;
        }

        /// <summary>
        /// Casts indexes 0 to 5 back to their types. Indexes 3 and 4 are XElement, and the rest are
        /// strings.
        /// </summary>
        private global::System.IAsyncResult OnBeginCreateContentType(object[] inValues, global::System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string displayName = ((string)(inValues[1]));
            string parentType = ((string)(inValues[2]));
            System.Xml.Linq.XElement fields = ((System.Xml.Linq.XElement)(inValues[3]));
            System.Xml.Linq.XElement contentTypeProperties = ((System.Xml.Linq.XElement)(inValues[4]));
            string addToView = ((string)(inValues[5]));
            return this.BeginCreateContentType(listName, displayName, parentType, fields, contentTypeProperties, addToView, callback, asyncState);
        }

        /// <summary>
        /// Wraps the returned string in a one-element results array.
        /// </summary>
        private object[] OnEndCreateContentType(global::System.IAsyncResult result) {
            string retVal = this.EndCreateContentType(result);
            return new object[] {
                    retVal};
        }

        /// <summary>
        /// Forwards the update request to base.Channel unchanged.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        global::System.IAsyncResult ListsSoap.BeginUpdateContentType(UpdateContentTypeRequest request, global::System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginUpdateContentType(request, callback, asyncState);
        }
        
        /// <summary>
        /// Builds an update request carrying three separate XElement groups (newFields,
        /// updateFields, deleteFields) alongside contentTypeProperties and addToView.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private global::System.IAsyncResult BeginUpdateContentType(string listName, string contentTypeId, System.Xml.Linq.XElement contentTypeProperties, System.Xml.Linq.XElement newFields, System.Xml.Linq.XElement updateFields, System.Xml.Linq.XElement deleteFields, string addToView, global::System.AsyncCallback callback, object asyncState) {
            UpdateContentTypeRequest inValue = new UpdateContentTypeRequest();
            inValue.Body = new UpdateContentTypeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.contentTypeProperties = contentTypeProperties;
            inValue.Body.newFields = newFields;
            inValue.Body.updateFields = updateFields;
            inValue.Body.deleteFields = deleteFields;
            inValue.Body.addToView = addToView;
            // Goes through the interface cast to reach the explicit BeginUpdateContentType, which
            // sends the request on the channel.
            return ((ListsSoap)(this)).BeginUpdateContentType(inValue, callback, asyncState);
        }
    }
}
