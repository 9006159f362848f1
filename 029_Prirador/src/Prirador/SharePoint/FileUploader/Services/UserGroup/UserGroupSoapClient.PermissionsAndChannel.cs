/*
 * Wraps the SOAP user-and-group service in an event-based asynchronous API built on WCF's
 * ClientBase. Each public XxxAsync method lazily caches three delegates and hands them to
 * ClientBase.InvokeAsync. The begin delegate unpacks the argument array and builds a request
 * message whose Body carries the parameters. The end delegate unwraps the response Body into a
 * one-element result array, and the completed delegate raises the matching Completed event with
 * typed event args. Begin and end calls go through explicit UserGroupSoap interface members that
 * forward to Channel, which CreateChannel supplies as the nested UserGroupSoapClientChannel, where
 * each contract call becomes ChannelBase.BeginInvoke/EndInvoke keyed by an operation name string.
 */
namespace Prirador.SharePoint.FileUploader.Services.UserGroup {
    using System.ComponentModel;
    using System.ServiceModel;
    using System.Xml.Linq;

    public partial class UserGroupSoapClient : System.ServiceModel.ClientBase<UserGroupSoap>, UserGroupSoap {
        
        /// <summary>
        /// Builds the wrapped request for GetUserLoginFromEmail and starts the call through the
        /// interface. It is the step OnBeginGetUserLoginFromEmail reaches once InvokeAsync asks for
        /// the operation to start. The callback and asyncState belong to InvokeAsync and are passed
        /// through untouched.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        private System.IAsyncResult Begin_GetUserLoginFromEmail(System.Xml.Linq.XElement emailXml, System.AsyncCallback callback, object asyncState) {
            GetUserLoginFromEmailRequest inValue = new GetUserLoginFromEmailRequest();
            // The Body object has to exist before its field is set, because assigning emailXml
            // through a null Body would throw NullReferenceException.
            inValue.Body = new GetUserLoginFromEmailRequestBody();
            // emailXml is stored as given. Nothing here checks it for null or looks at its
            // content, so whatever element the caller supplied goes into the request.
            inValue.Body.emailXml = emailXml;
            // The cast to UserGroupSoap reaches the interface member. Explicitly implemented
            // interface members, like the End counterpart below, can only be called this way and
            // not through this alone.
            return ((UserGroupSoap)(this)).BeginGetUserLoginFromEmail(inValue, callback, asyncState);
        }
        
        /// <summary>
        /// Explicit interface implementation that forwards to the channel, so the interface-level
        /// End yields the raw response message. Users of the event-based API never handle this
        /// type, because End_GetUserLoginFromEmail unwraps it.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        GetUserLoginFromEmailResponse UserGroupSoap.EndGetUserLoginFromEmail(System.IAsyncResult result) {
            return base.Channel.EndGetUserLoginFromEmail(result);
        }
        
        /// <summary>
        /// Finishes the call and unwraps it. It obtains the full response message through the
        /// interface and returns only Body.GetUserLoginFromEmailResult, the XElement the service
        /// sent back.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement End_GetUserLoginFromEmail(System.IAsyncResult result) {
            GetUserLoginFromEmailResponse retVal = ((UserGroupSoap)(this)).EndGetUserLoginFromEmail(result);
            // If the channel's End throws (a fault, timeout or communication error), the exception
            // leaves this method and OnEndGetUserLoginFromEmail. InvokeAsync then reports it as
            // the Error of the completed event instead of throwing it to the code that started the
            // call.
            return retVal.Body.GetUserLoginFromEmailResult;
        }
        
        /// <summary>
        /// Begin delegate handed to InvokeAsync. inValues is the array built in
        /// GetUserLoginFromEmailAsync, so position 0 holds the emailXml element. The cast also
        /// succeeds when that element is null, since null converts to any reference type.
        /// </summary>
        private System.IAsyncResult OnBeginGetUserLoginFromEmail(object[] inValues, System.AsyncCallback callback, object asyncState) {
            System.Xml.Linq.XElement emailXml = ((System.Xml.Linq.XElement)(inValues[0]));
            return this.Begin_GetUserLoginFromEmail(emailXml, callback, asyncState);
        }
        
        /// <summary>
        /// End delegate handed to InvokeAsync. The XElement is packed as element 0 of a one-element
        /// array, and that array is what InvokeAsync passes on as Results to
        /// OnGetUserLoginFromEmailCompleted.
        /// </summary>
        private object[] OnEndGetUserLoginFromEmail(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.End_GetUserLoginFromEmail(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// Completion callback that InvokeAsync posts through the SendOrPostCallback. It therefore
        /// runs on the synchronization context captured when the call started, for example a UI
        /// thread. When no handler is attached, the result or error is dropped without notice.
        /// </summary>
        private void OnGetUserLoginFromEmailCompleted(object state) {
            if ((this.GetUserLoginFromEmailCompleted != null)) {
                // The state object is the InvokeAsyncCompletedEventArgs that InvokeAsync built,
                // holding the results array, the error, the cancellation flag and the user state.
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                // Re-wraps the generic completion data into the operation-specific args type and
                // raises the event with this client as sender.
                this.GetUserLoginFromEmailCompleted(this, new GetUserLoginFromEmailCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Convenience overload that passes a null userState, so handlers cannot tell overlapping
        /// calls apart by their state.
        /// </summary>
        public void GetUserLoginFromEmailAsync(System.Xml.Linq.XElement emailXml) {
            this.GetUserLoginFromEmailAsync(emailXml, null);
        }
        
        /// <summary>
        /// Starts the call without blocking and reports through GetUserLoginFromEmailCompleted. The
        /// three delegates are created on first use and kept in fields, so later calls reuse the
        /// same instances. userState travels through InvokeAsync and comes back as UserState in the
        /// event args, which lets a handler match a completion to the call that started it.
        /// </summary>
        public void GetUserLoginFromEmailAsync(System.Xml.Linq.XElement emailXml, object userState) {
            if ((this.OnBeginGetUserLoginFromEmailDelegate == null)) {
                this.OnBeginGetUserLoginFromEmailDelegate = new BeginOperationDelegate(this.OnBeginGetUserLoginFromEmail);
            }
            if ((this.OnEndGetUserLoginFromEmailDelegate == null)) {
                this.OnEndGetUserLoginFromEmailDelegate = new EndOperationDelegate(this.OnEndGetUserLoginFromEmail);
            }
            if ((this.OnGetUserLoginFromEmailCompletedDelegate == null)) {
                this.OnGetUserLoginFromEmailCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetUserLoginFromEmailCompleted);
            }
            // The one-element array built here is exactly what OnBeginGetUserLoginFromEmail reads
            // back as inValues[0]. Adding a parameter means extending this array and that method
            // in the same order.
            base.InvokeAsync(this.OnBeginGetUserLoginFromEmailDelegate, new object[] {
                        emailXml}, this.OnEndGetUserLoginFromEmailDelegate, this.OnGetUserLoginFromEmailCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Interface-level begin for the current user's roles and permissions. It forwards the
        /// prepared request message straight to the channel without inspecting it.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginGetRolesAndPermissionsForCurrentUser(GetRolesAndPermissionsForCurrentUserRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetRolesAndPermissionsForCurrentUser(request, callback, asyncState);
        }
        
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        private System.IAsyncResult Begin_GetRolesAndPermissionsForCurrentUser(System.AsyncCallback callback, object asyncState) {
            GetRolesAndPermissionsForCurrentUserRequest inValue = new GetRolesAndPermissionsForCurrentUserRequest();
            inValue.Body = new GetRolesAndPermissionsForCurrentUserRequestBody();
            return ((UserGroupSoap)(this)).BeginGetRolesAndPermissionsForCurrentUser(inValue, callback, asyncState);
        }
        
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        GetRolesAndPermissionsForCurrentUserResponse UserGroupSoap.EndGetRolesAndPermissionsForCurrentUser(System.IAsyncResult result) {
            return base.Channel.EndGetRolesAndPermissionsForCurrentUser(result);
        }
        
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement End_GetRolesAndPermissionsForCurrentUser(System.IAsyncResult result) {
            GetRolesAndPermissionsForCurrentUserResponse retVal = ((UserGroupSoap)(this)).EndGetRolesAndPermissionsForCurrentUser(result);
            return retVal.Body.GetRolesAndPermissionsForCurrentUserResult;
        }
        
        /// <summary>
        /// inValues is ignored. GetRolesAndPermissionsForCurrentUserAsync passes null for it
        /// because the operation has no arguments.
        /// </summary>
        private System.IAsyncResult OnBeginGetRolesAndPermissionsForCurrentUser(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return this.Begin_GetRolesAndPermissionsForCurrentUser(callback, asyncState);
        }
        
        /// <summary>
        /// Same packing as the other end delegates: a one-element array holding the result
        /// XElement.
        /// </summary>
        private object[] OnEndGetRolesAndPermissionsForCurrentUser(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.End_GetRolesAndPermissionsForCurrentUser(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// Raises GetRolesAndPermissionsForCurrentUserCompleted with typed args when a handler is
        /// attached, and otherwise drops the completion.
        /// </summary>
        private void OnGetRolesAndPermissionsForCurrentUserCompleted(object state) {
            if ((this.GetRolesAndPermissionsForCurrentUserCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetRolesAndPermissionsForCurrentUserCompleted(this, new GetRolesAndPermissionsForCurrentUserCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Starts the call with a null userState.
        /// </summary>
        public void GetRolesAndPermissionsForCurrentUserAsync() {
            this.GetRolesAndPermissionsForCurrentUserAsync(null);
        }
        
        /// <summary>
        /// Uses the same lazy delegate caching and InvokeAsync flow as GetUserLoginFromEmailAsync,
        /// with no arguments to carry.
        /// </summary>
        public void GetRolesAndPermissionsForCurrentUserAsync(object userState) {
            if ((this.OnBeginGetRolesAndPermissionsForCurrentUserDelegate == null)) {
                this.OnBeginGetRolesAndPermissionsForCurrentUserDelegate = new BeginOperationDelegate(this.OnBeginGetRolesAndPermissionsForCurrentUser);
            }
            if ((this.OnEndGetRolesAndPermissionsForCurrentUserDelegate == null)) {
                this.OnEndGetRolesAndPermissionsForCurrentUserDelegate = new EndOperationDelegate(this.OnEndGetRolesAndPermissionsForCurrentUser);
            }
            if ((this.OnGetRolesAndPermissionsForCurrentUserCompletedDelegate == null)) {
                this.OnGetRolesAndPermissionsForCurrentUserCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetRolesAndPermissionsForCurrentUserCompleted);
            }
            // null is passed as inValues. This works because
            // OnBeginGetRolesAndPermissionsForCurrentUser never reads it.
            base.InvokeAsync(this.OnBeginGetRolesAndPermissionsForCurrentUserDelegate, null, this.OnEndGetRolesAndPermissionsForCurrentUserDelegate, this.OnGetRolesAndPermissionsForCurrentUserCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Site-scope counterpart of the current-user roles call. The steps below are the same: a
        /// wrapper with an empty Body, unwrapping the Body result, and an event on completion. Only
        /// the message and event types differ.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginGetRolesAndPermissionsForSite(GetRolesAndPermissionsForSiteRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetRolesAndPermissionsForSite(request, callback, asyncState);
        }
        
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        private System.IAsyncResult Begin_GetRolesAndPermissionsForSite(System.AsyncCallback callback, object asyncState) {
            // As with the current-user variant, no parameters are set on the Body, so every
            // request from this method carries the same empty body.
            GetRolesAndPermissionsForSiteRequest inValue = new GetRolesAndPermissionsForSiteRequest();
            inValue.Body = new GetRolesAndPermissionsForSiteRequestBody();
            return ((UserGroupSoap)(this)).BeginGetRolesAndPermissionsForSite(inValue, callback, asyncState);
        }
        
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        GetRolesAndPermissionsForSiteResponse UserGroupSoap.EndGetRolesAndPermissionsForSite(System.IAsyncResult result) {
            return base.Channel.EndGetRolesAndPermissionsForSite(result);
        }
        
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement End_GetRolesAndPermissionsForSite(System.IAsyncResult result) {
            // Returns Body.GetRolesAndPermissionsForSiteResult from the raw response obtained
            // through the explicit interface member.
            GetRolesAndPermissionsForSiteResponse retVal = ((UserGroupSoap)(this)).EndGetRolesAndPermissionsForSite(result);
            return retVal.Body.GetRolesAndPermissionsForSiteResult;
        }
        
        /// <summary>
        /// inValues is unused and arrives as null from GetRolesAndPermissionsForSiteAsync.
        /// </summary>
        private System.IAsyncResult OnBeginGetRolesAndPermissionsForSite(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return this.Begin_GetRolesAndPermissionsForSite(callback, asyncState);
        }
        
        /// <summary>
        /// Packs the single XElement result so InvokeAsync can deliver it as Results.
        /// </summary>
        private object[] OnEndGetRolesAndPermissionsForSite(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.End_GetRolesAndPermissionsForSite(result);
            return new object[] {
                    retVal};
        }
        
        /// <summary>
        /// Fires GetRolesAndPermissionsForSiteCompleted only when a handler is attached. The state
        /// is the completion data posted by InvokeAsync.
        /// </summary>
        private void OnGetRolesAndPermissionsForSiteCompleted(object state) {
            if ((this.GetRolesAndPermissionsForSiteCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetRolesAndPermissionsForSiteCompleted(this, new GetRolesAndPermissionsForSiteCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetRolesAndPermissionsForSiteAsync() {
            this.GetRolesAndPermissionsForSiteAsync(null);
        }
        
        /// <summary>
        /// Caches the begin, end and completed delegates on first use, then starts the site roles
        /// call without blocking.
        /// </summary>
        public void GetRolesAndPermissionsForSiteAsync(object userState) {
            if ((this.OnBeginGetRolesAndPermissionsForSiteDelegate == null)) {
                this.OnBeginGetRolesAndPermissionsForSiteDelegate = new BeginOperationDelegate(this.OnBeginGetRolesAndPermissionsForSite);
            }
            if ((this.OnEndGetRolesAndPermissionsForSiteDelegate == null)) {
                this.OnEndGetRolesAndPermissionsForSiteDelegate = new EndOperationDelegate(this.OnEndGetRolesAndPermissionsForSite);
            }
            if ((this.OnGetRolesAndPermissionsForSiteCompletedDelegate == null)) {
                this.OnGetRolesAndPermissionsForSiteCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetRolesAndPermissionsForSiteCompleted);
            }
            // No input array is needed, so null is passed in its place.
            base.InvokeAsync(this.OnBeginGetRolesAndPermissionsForSiteDelegate, null, this.OnEndGetRolesAndPermissionsForSiteDelegate, this.OnGetRolesAndPermissionsForSiteCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Begin delegate for OpenAsync. It opens this client as a communication object without
        /// blocking. The cast is needed because BeginOpen is reached through the
        /// ICommunicationObject interface, and inValues is unused.
        /// </summary>
        private System.IAsyncResult OnBeginOpen(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return ((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(callback, asyncState);
        }
        
        /// <summary>
        /// Opening yields no value, so the end delegate returns null instead of a result array. A
        /// failure thrown by EndOpen reaches OpenCompleted as its Error.
        /// </summary>
        private object[] OnEndOpen(System.IAsyncResult result) {
            ((System.ServiceModel.ICommunicationObject)(this)).EndOpen(result);
            return null;
        }
        
        /// <summary>
        /// Uses plain AsyncCompletedEventArgs because opening has no result to carry, only the
        /// error, the cancellation flag and the user state.
        /// </summary>
        private void OnOpenCompleted(object state) {
            if ((this.OpenCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.OpenCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void OpenAsync() {
            this.OpenAsync(null);
        }
        
        /// <summary>
        /// Opens the client without blocking, using the same InvokeAsync machinery as the service
        /// operations, and reports the outcome through OpenCompleted.
        /// </summary>
        public void OpenAsync(object userState) {
            if ((this.OnBeginOpenDelegate == null)) {
                this.OnBeginOpenDelegate = new BeginOperationDelegate(this.OnBeginOpen);
            }
            if ((this.OnEndOpenDelegate == null)) {
                this.OnEndOpenDelegate = new EndOperationDelegate(this.OnEndOpen);
            }
            if ((this.OnOpenCompletedDelegate == null)) {
                this.OnOpenCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnOpenCompleted);
            }
            // null stands for the argument array because OnBeginOpen takes nothing from it.
            base.InvokeAsync(this.OnBeginOpenDelegate, null, this.OnEndOpenDelegate, this.OnOpenCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Begin delegate for CloseAsync. It closes the communication object without blocking
        /// through the ICommunicationObject interface, and inValues is unused.
        /// </summary>
        private System.IAsyncResult OnBeginClose(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return ((System.ServiceModel.ICommunicationObject)(this)).BeginClose(callback, asyncState);
        }
        
        /// <summary>
        /// Closing has no result, so the end delegate returns null. A failure thrown by EndClose
        /// arrives in CloseCompleted as Error.
        /// </summary>
        private object[] OnEndClose(System.IAsyncResult result) {
            ((System.ServiceModel.ICommunicationObject)(this)).EndClose(result);
            return null;
        }
        
        /// <summary>
        /// Raises CloseCompleted with plain AsyncCompletedEventArgs when a handler is attached.
        /// </summary>
        private void OnCloseCompleted(object state) {
            if ((this.CloseCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.CloseCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void CloseAsync() {
            this.CloseAsync(null);
        }
        
        /// <summary>
        /// Closes the client without blocking through the same InvokeAsync machinery, with the
        /// delegates cached on first use.
        /// </summary>
        public void CloseAsync(object userState) {
            if ((this.OnBeginCloseDelegate == null)) {
                this.OnBeginCloseDelegate = new BeginOperationDelegate(this.OnBeginClose);
            }
            if ((this.OnEndCloseDelegate == null)) {
                this.OnEndCloseDelegate = new EndOperationDelegate(this.OnEndClose);
            }
            if ((this.OnCloseCompletedDelegate == null)) {
                this.OnCloseCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnCloseCompleted);
            }
            base.InvokeAsync(this.OnBeginCloseDelegate, null, this.OnEndCloseDelegate, this.OnCloseCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Factory that ClientBase uses to build its channel. Returning the nested
        /// UserGroupSoapClientChannel is what routes base.Channel in the forwarding methods above
        /// into that class's BeginInvoke and EndInvoke calls.
        /// </summary>
        protected override UserGroupSoap CreateChannel() {
            return new UserGroupSoapClientChannel(this);
        }
        
        private partial class UserGroupSoapClientChannel : ChannelBase<UserGroupSoap>, UserGroupSoap {
            
            /// <summary>
            /// Hands the owning client to ChannelBase, which ties this channel to that client's
            /// endpoint and underlying channel.
            /// </summary>
            public UserGroupSoapClientChannel(System.ServiceModel.ClientBase<UserGroupSoap> client) : 
                    base(client) {
            }
            
            /// <summary>
            /// Packs the single request message into the argument array and starts the operation
            /// named by the string. The name has to match an operation of the contract, or the call
            /// fails at run time.
            /// </summary>
            public System.IAsyncResult BeginGetUserCollectionFromSite(GetUserCollectionFromSiteRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                // The IAsyncResult returned here has to be passed to EndGetUserCollectionFromSite,
                // which ends the call under the same operation name.
                System.IAsyncResult _result = base.BeginInvoke("GetUserCollectionFromSite", _args, callback, asyncState);
                return _result;
            }
            
            /// <summary>
            /// There are no out or ref parameters, so EndInvoke gets an empty argument array. The
            /// returned object is the response message, cast to its known type.
            /// </summary>
            public GetUserCollectionFromSiteResponse EndGetUserCollectionFromSite(System.IAsyncResult result) {
                object[] _args = new object[0];
                // The cast throws InvalidCastException if EndInvoke returns an object of another
                // type.
                GetUserCollectionFromSiteResponse _result = ((GetUserCollectionFromSiteResponse)(base.EndInvoke("GetUserCollectionFromSite", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// Same begin pattern for GetUserCollectionFromWeb. A misspelt name string would only
            /// show up at run time, since the compiler does not check it.
            /// </summary>
            public System.IAsyncResult BeginGetUserCollectionFromWeb(GetUserCollectionFromWebRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetUserCollectionFromWeb", _args, callback, asyncState);
                return _result;
            }
            
            /// <summary>
            /// The operation name must equal the one used in BeginGetUserCollectionFromWeb, so that
            /// EndInvoke completes the matching call.
            /// </summary>
            public GetUserCollectionFromWebResponse EndGetUserCollectionFromWeb(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetUserCollectionFromWebResponse _result = ((GetUserCollectionFromWebResponse)(base.EndInvoke("GetUserCollectionFromWeb", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// Begins GetAllUserCollectionFromWeb. The request wrapper is passed as the one
            /// argument, exactly as the client built it.
            /// </summary>
            public System.IAsyncResult BeginGetAllUserCollectionFromWeb(GetAllUserCollectionFromWebRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetAllUserCollectionFromWeb", _args, callback, asyncState);
                return _result;
            }
            
            public GetAllUserCollectionFromWebResponse EndGetAllUserCollectionFromWeb(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetAllUserCollectionFromWebResponse _result = ((GetAllUserCollectionFromWebResponse)(base.EndInvoke("GetAllUserCollectionFromWeb", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// Begins GetUserCollectionFromGroup with the request as the single argument in the
            /// array.
            /// </summary>
            public System.IAsyncResult BeginGetUserCollectionFromGroup(GetUserCollectionFromGroupRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetUserCollectionFromGroup", _args, callback, asyncState);
                return _result;
            }
            
            public GetUserCollectionFromGroupResponse EndGetUserCollectionFromGroup(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetUserCollectionFromGroupResponse _result = ((GetUserCollectionFromGroupResponse)(base.EndInvoke("GetUserCollectionFromGroup", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// Begins GetUserCollectionFromRole. Like the other begin methods, it returns the
            /// IAsyncResult for the matching End call.
            /// </summary>
            public System.IAsyncResult BeginGetUserCollectionFromRole(GetUserCollectionFromRoleRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetUserCollectionFromRole", _args, callback, asyncState);
                return _result;
            }
            
            public GetUserCollectionFromRoleResponse EndGetUserCollectionFromRole(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetUserCollectionFromRoleResponse _result = ((GetUserCollectionFromRoleResponse)(base.EndInvoke("GetUserCollectionFromRole", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetUserCollection(GetUserCollectionRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetUserCollection", _args, callback, asyncState);
                return _result;
            }
            
            public GetUserCollectionResponse EndGetUserCollection(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetUserCollectionResponse _result = ((GetUserCollectionResponse)(base.EndInvoke("GetUserCollection", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// Begins GetUserInfo. The request object goes in unchanged, and any parameters travel
            /// inside its Body.
            /// </summary>
            public System.IAsyncResult BeginGetUserInfo(GetUserInfoRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetUserInfo", _args, callback, asyncState);
                return _result;
            }
            
            public GetUserInfoResponse EndGetUserInfo(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetUserInfoResponse _result = ((GetUserInfoResponse)(base.EndInvoke("GetUserInfo", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// Begins AddUserToGroup. The response is collected only when EndAddUserToGroup is
            /// called with the returned IAsyncResult.
            /// </summary>
            public System.IAsyncResult BeginAddUserToGroup(AddUserToGroupRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("AddUserToGroup", _args, callback, asyncState);
                return _result;
            }
            
            /// <summary>
            /// Ends AddUserToGroup with an empty argument array and casts the result to
            /// AddUserToGroupResponse.
            /// </summary>
            public AddUserToGroupResponse EndAddUserToGroup(System.IAsyncResult result) {
                object[] _args = new object[0];
                AddUserToGroupResponse _result = ((AddUserToGroupResponse)(base.EndInvoke("AddUserToGroup", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginAddUserCollectionToGroup(AddUserCollectionToGroupRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("AddUserCollectionToGroup", _args, callback, asyncState);
                return _result;
            }
            
            public AddUserCollectionToGroupResponse EndAddUserCollectionToGroup(System.IAsyncResult result) {
                object[] _args = new object[0];
                AddUserCollectionToGroupResponse _result = ((AddUserCollectionToGroupResponse)(base.EndInvoke("AddUserCollectionToGroup", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginAddUserToRole(AddUserToRoleRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("AddUserToRole", _args, callback, asyncState);
                return _result;
            }
            
            public AddUserToRoleResponse EndAddUserToRole(System.IAsyncResult result) {
                object[] _args = new object[0];
                AddUserToRoleResponse _result = ((AddUserToRoleResponse)(base.EndInvoke("AddUserToRole", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginAddUserCollectionToRole(AddUserCollectionToRoleRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("AddUserCollectionToRole", _args, callback, asyncState);
                return _result;
            }
            
            public AddUserCollectionToRoleResponse EndAddUserCollectionToRole(System.IAsyncResult result) {
                object[] _args = new object[0];
                AddUserCollectionToRoleResponse _result = ((AddUserCollectionToRoleResponse)(base.EndInvoke("AddUserCollectionToRole", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// Begins UpdateUserInfo. The operation name string is the only thing that selects
            /// which service operation runs.
            /// </summary>
            public System.IAsyncResult BeginUpdateUserInfo(UpdateUserInfoRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("UpdateUserInfo", _args, callback, asyncState);
                return _result;
            }
            
            public UpdateUserInfoResponse EndUpdateUserInfo(System.IAsyncResult result) {
                object[] _args = new object[0];
                UpdateUserInfoResponse _result = ((UpdateUserInfoResponse)(base.EndInvoke("UpdateUserInfo", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// Begins RemoveUserFromSite, using the same single-argument array and BeginInvoke call
            /// as the others.
            /// </summary>
            public System.IAsyncResult BeginRemoveUserFromSite(RemoveUserFromSiteRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("RemoveUserFromSite", _args, callback, asyncState);
                return _result;
            }
            
            public RemoveUserFromSiteResponse EndRemoveUserFromSite(System.IAsyncResult result) {
                object[] _args = new object[0];
                RemoveUserFromSiteResponse _result = ((RemoveUserFromSiteResponse)(base.EndInvoke("RemoveUserFromSite", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginRemoveUserCollectionFromSite(RemoveUserCollectionFromSiteRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("RemoveUserCollectionFromSite", _args, callback, asyncState);
                return _result;
            }
            
            public RemoveUserCollectionFromSiteResponse EndRemoveUserCollectionFromSite(System.IAsyncResult result) {
                object[] _args = new object[0];
                RemoveUserCollectionFromSiteResponse _result = ((RemoveUserCollectionFromSiteResponse)(base.EndInvoke("RemoveUserCollectionFromSite", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginRemoveUserFromWeb(RemoveUserFromWebRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("RemoveUserFromWeb", _args, callback, asyncState);
                return _result;
            }
            
            public RemoveUserFromWebResponse EndRemoveUserFromWeb(System.IAsyncResult result) {
                object[] _args = new object[0];
                RemoveUserFromWebResponse _result = ((RemoveUserFromWebResponse)(base.EndInvoke("RemoveUserFromWeb", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// Begins RemoveUserFromGroup with the request as its only argument.
            /// </summary>
            public System.IAsyncResult BeginRemoveUserFromGroup(RemoveUserFromGroupRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("RemoveUserFromGroup", _args, callback, asyncState);
                return _result;
            }
            
            public RemoveUserFromGroupResponse EndRemoveUserFromGroup(System.IAsyncResult result) {
                object[] _args = new object[0];
                RemoveUserFromGroupResponse _result = ((RemoveUserFromGroupResponse)(base.EndInvoke("RemoveUserFromGroup", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginRemoveUserCollectionFromGroup(RemoveUserCollectionFromGroupRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("RemoveUserCollectionFromGroup", _args, callback, asyncState);
                return _result;
            }
            
            public RemoveUserCollectionFromGroupResponse EndRemoveUserCollectionFromGroup(System.IAsyncResult result) {
                object[] _args = new object[0];
                RemoveUserCollectionFromGroupResponse _result = ((RemoveUserCollectionFromGroupResponse)(base.EndInvoke("RemoveUserCollectionFromGroup", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginRemoveUserFromRole(RemoveUserFromRoleRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("RemoveUserFromRole", _args, callback, asyncState);
                return _result;
            }
            
            public RemoveUserFromRoleResponse EndRemoveUserFromRole(System.IAsyncResult result) {
                object[] _args = new object[0];
                RemoveUserFromRoleResponse _result = ((RemoveUserFromRoleResponse)(base.EndInvoke("RemoveUserFromRole", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginRemoveUserCollectionFromRole(RemoveUserCollectionFromRoleRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("RemoveUserCollectionFromRole", _args, callback, asyncState);
                return _result;
            }
            
            public RemoveUserCollectionFromRoleResponse EndRemoveUserCollectionFromRole(System.IAsyncResult result) {
                object[] _args = new object[0];
                RemoveUserCollectionFromRoleResponse _result = ((RemoveUserCollectionFromRoleResponse)(base.EndInvoke("RemoveUserCollectionFromRole", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// Begins GetGroupCollectionFromSite. The group-query methods follow the same Begin/End
            /// pairing as the user methods.
            /// </summary>
            public System.IAsyncResult BeginGetGroupCollectionFromSite(GetGroupCollectionFromSiteRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetGroupCollectionFromSite", _args, callback, asyncState);
                return _result;
            }
            
            /// <summary>
            /// Ends GetGroupCollectionFromSite under the same name passed to BeginInvoke and casts
            /// the result to its response type.
            /// </summary>
            public GetGroupCollectionFromSiteResponse EndGetGroupCollectionFromSite(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetGroupCollectionFromSiteResponse _result = ((GetGroupCollectionFromSiteResponse)(base.EndInvoke("GetGroupCollectionFromSite", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetGroupCollectionFromWeb(GetGroupCollectionFromWebRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetGroupCollectionFromWeb", _args, callback, asyncState);
                return _result;
            }
            
            public GetGroupCollectionFromWebResponse EndGetGroupCollectionFromWeb(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetGroupCollectionFromWebResponse _result = ((GetGroupCollectionFromWebResponse)(base.EndInvoke("GetGroupCollectionFromWeb", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetGroupCollectionFromRole(GetGroupCollectionFromRoleRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetGroupCollectionFromRole", _args, callback, asyncState);
                return _result;
            }
            
            public GetGroupCollectionFromRoleResponse EndGetGroupCollectionFromRole(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetGroupCollectionFromRoleResponse _result = ((GetGroupCollectionFromRoleResponse)(base.EndInvoke("GetGroupCollectionFromRole", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetGroupCollectionFromUser(GetGroupCollectionFromUserRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetGroupCollectionFromUser", _args, callback, asyncState);
                return _result;
            }
            
            public GetGroupCollectionFromUserResponse EndGetGroupCollectionFromUser(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetGroupCollectionFromUserResponse _result = ((GetGroupCollectionFromUserResponse)(base.EndInvoke("GetGroupCollectionFromUser", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetGroupCollection(GetGroupCollectionRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetGroupCollection", _args, callback, asyncState);
                return _result;
            }
            
            public GetGroupCollectionResponse EndGetGroupCollection(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetGroupCollectionResponse _result = ((GetGroupCollectionResponse)(base.EndInvoke("GetGroupCollection", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// Begins GetGroupInfo, packing the request into a one-element argument array.
            /// </summary>
            public System.IAsyncResult BeginGetGroupInfo(GetGroupInfoRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetGroupInfo", _args, callback, asyncState);
                return _result;
            }
            
            public GetGroupInfoResponse EndGetGroupInfo(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetGroupInfoResponse _result = ((GetGroupInfoResponse)(base.EndInvoke("GetGroupInfo", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// Begins AddGroup. Its End counterpart casts the result to AddGroupResponse.
            /// </summary>
            public System.IAsyncResult BeginAddGroup(AddGroupRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("AddGroup", _args, callback, asyncState);
                return _result;
            }
            
            public AddGroupResponse EndAddGroup(System.IAsyncResult result) {
                object[] _args = new object[0];
                AddGroupResponse _result = ((AddGroupResponse)(base.EndInvoke("AddGroup", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginAddGroupToRole(AddGroupToRoleRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("AddGroupToRole", _args, callback, asyncState);
                return _result;
            }
            
            public AddGroupToRoleResponse EndAddGroupToRole(System.IAsyncResult result) {
                object[] _args = new object[0];
                AddGroupToRoleResponse _result = ((AddGroupToRoleResponse)(base.EndInvoke("AddGroupToRole", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// Begins UpdateGroupInfo with the request as the single argument.
            /// </summary>
            public System.IAsyncResult BeginUpdateGroupInfo(UpdateGroupInfoRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("UpdateGroupInfo", _args, callback, asyncState);
                return _result;
            }
            
            public UpdateGroupInfoResponse EndUpdateGroupInfo(System.IAsyncResult result) {
                object[] _args = new object[0];
                UpdateGroupInfoResponse _result = ((UpdateGroupInfoResponse)(base.EndInvoke("UpdateGroupInfo", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// Begins RemoveGroup. It packs the request and starts the operation named RemoveGroup,
            /// returning the IAsyncResult that an End call for the same name needs.
            /// </summary>
            public System.IAsyncResult BeginRemoveGroup(RemoveGroupRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("RemoveGroup", _args, callback, asyncState);
                return _result;
            }
        }
    }
}
