/*
 * Calls the user and group operations of a SOAP service asynchronously through a WCF channel,
 * using a single pattern for every operation. A public XxxAsync method creates its three delegates
 * on first use and hands the arguments, packed into an object array, to ClientBase.InvokeAsync.
 * The begin delegate unpacks that array, and a private BeginXxx wraps the values in a request
 * message with a Body. It then passes the message through the explicit interface member to
 * base.Channel. On completion, the end delegate unwraps the response Body into an object array,
 * and the completed callback raises the public XxxCompleted event if it has subscribers.
 */
namespace Prirador.SharePoint.FileUploader.Services.UserGroup {
    public partial class UserGroupSoapClient : System.ServiceModel.ClientBase<UserGroupSoap>, UserGroupSoap {
        /// <summary>
        /// End delegate for the group lookup: ClientBase calls it after the channel finishes and
        /// stores the returned array as the Results that the completed callback later receives.
        /// </summary>
        private System.Object[] OnEndGetUserCollectionFromGroup(System.IAsyncResult result) {
            // Goes through the private EndGetUserCollectionFromGroup, so the caller gets the XML
            // result element rather than the response message wrapper. Any fault the service
            // raises surfaces here and is reported through the event's Error instead of Results.
            System.Xml.Linq.XElement retVal = this.EndGetUserCollectionFromGroup(result);
            object[] _argsOut = new object[1];
            _argsOut[0] = retVal;
            return _argsOut;
        }
        
        /// <summary>
        /// ClientBase posts this callback through the synchronization context captured when
        /// InvokeAsync was called, so handlers of a client created on a UI thread run back on that
        /// thread.
        /// </summary>
        private void OnGetUserCollectionFromGroupCompleted(object state) {
            if ((this.GetUserCollectionFromGroupCompleted != null)) {
                // The state object is always the InvokeAsyncCompletedEventArgs that ClientBase
                // built from the end delegate's array, so this cast cannot fail for callbacks
                // coming from InvokeAsync.
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetUserCollectionFromGroupCompleted(this, new GetUserCollectionFromGroupCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Passes a null user state, so a handler cannot tell overlapping calls of this operation
        /// apart; use the overload that takes userState for that.
        /// </summary>
        public void GetUserCollectionFromGroupAsync(string groupName) {
            this.GetUserCollectionFromGroupAsync(groupName, null);
        }

        /// <summary>
        /// Starts the group lookup without blocking. The result, or any error, arrives only through
        /// GetUserCollectionFromGroupCompleted, so subscribe before calling.
        /// </summary>
        public void GetUserCollectionFromGroupAsync(string groupName, object userState) {
            // The three delegates are created on first use and then reused by every later call of
            // this operation on the same client. Each one only wraps a method of this instance.
            if ((this.onBeginGetUserCollectionFromGroupDelegate == null)) {
                this.onBeginGetUserCollectionFromGroupDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginGetUserCollectionFromGroup);
            }
            if ((this.onEndGetUserCollectionFromGroupDelegate == null)) {
                this.onEndGetUserCollectionFromGroupDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndGetUserCollectionFromGroup);
            }
            if ((this.onGetUserCollectionFromGroupCompletedDelegate == null)) {
                this.onGetUserCollectionFromGroupCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetUserCollectionFromGroupCompleted);
            }
            // The single element array holds groupName at index 0, which is the index
            // OnBeginGetUserCollectionFromGroup reads back. The userState is returned unchanged in
            // the event arguments.
            base.InvokeAsync(this.onBeginGetUserCollectionFromGroupDelegate, new object[] {
                        groupName}, this.onEndGetUserCollectionFromGroupDelegate, this.onGetUserCollectionFromGroupCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Explicit interface implementation, so the message-based call is reachable only through a
        /// UserGroupSoap reference and stays off the class's public surface. It forwards straight
        /// to the channel without changing the request.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginGetUserCollectionFromRole(GetUserCollectionFromRoleRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetUserCollectionFromRole(request, callback, asyncState);
        }

        /// <summary>
        /// Builds the request message for the role lookup, placing roleName in the Body that the
        /// service serializes.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetUserCollectionFromRole(string roleName, System.AsyncCallback callback, object asyncState) {
            // The request and its Body are separate objects. Body must be set before any field is
            // assigned, or the next line would dereference null.
            GetUserCollectionFromRoleRequest inValue = new GetUserCollectionFromRoleRequest();
            inValue.Body = new GetUserCollectionFromRoleRequestBody();
            inValue.Body.roleName = roleName;
            // The cast to UserGroupSoap is needed because the message-based Begin is implemented
            // explicitly and can only be called through the interface type.
            return ((UserGroupSoap)(this)).BeginGetUserCollectionFromRole(inValue, callback, asyncState);
        }
        
        /// <summary>
        /// Completes the channel call and returns the whole response message. Service faults and
        /// transport errors are thrown here, not at Begin.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetUserCollectionFromRoleResponse UserGroupSoap.EndGetUserCollectionFromRole(System.IAsyncResult result) {
            return base.Channel.EndGetUserCollectionFromRole(result);
        }

        /// <summary>
        /// Unwraps the response so callers deal only with the XML element the service returned for
        /// the role.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetUserCollectionFromRole(System.IAsyncResult result) {
            GetUserCollectionFromRoleResponse retVal = ((UserGroupSoap)(this)).EndGetUserCollectionFromRole(result);
            // Returns the role's user list as the XElement the service sent. Reading elements from
            // it is left to the event handler.
            return retVal.Body.GetUserCollectionFromRoleResult;
        }

        /// <summary>
        /// Begin delegate that ClientBase calls with the array packed by
        /// GetUserCollectionFromRoleAsync; inValues[0] is the role name.
        /// </summary>
        private System.IAsyncResult OnBeginGetUserCollectionFromRole(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string roleName = ((string)(inValues[0]));
            return this.BeginGetUserCollectionFromRole(roleName, callback, asyncState);
        }
        
        /// <summary>
        /// Wraps the single XElement result in a one-element array because ClientBase carries
        /// operation results as object[]. Index 0 is where the completed event arguments find it.
        /// </summary>
        private System.Object[] OnEndGetUserCollectionFromRole(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetUserCollectionFromRole(result);
            object[] _argsOut = new object[1];
            _argsOut[0] = retVal;
            return _argsOut;
        }
        
        /// <summary>
        /// Does nothing when no handler is attached, so a call made without subscribers still runs
        /// against the service, but its result is discarded.
        /// </summary>
        private void OnGetUserCollectionFromRoleCompleted(object state) {
            if ((this.GetUserCollectionFromRoleCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetUserCollectionFromRoleCompleted(this, new GetUserCollectionFromRoleCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Convenience overload that leaves userState null.
        /// </summary>
        public void GetUserCollectionFromRoleAsync(string roleName) {
            this.GetUserCollectionFromRoleAsync(roleName, null);
        }

        /// <summary>
        /// Starts the role lookup asynchronously and reports back only through
        /// GetUserCollectionFromRoleCompleted.
        /// </summary>
        public void GetUserCollectionFromRoleAsync(string roleName, object userState) {
            if ((this.onBeginGetUserCollectionFromRoleDelegate == null)) {
                this.onBeginGetUserCollectionFromRoleDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginGetUserCollectionFromRole);
            }
            if ((this.onEndGetUserCollectionFromRoleDelegate == null)) {
                this.onEndGetUserCollectionFromRoleDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndGetUserCollectionFromRole);
            }
            if ((this.onGetUserCollectionFromRoleCompletedDelegate == null)) {
                this.onGetUserCollectionFromRoleCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetUserCollectionFromRoleCompleted);
            }
            // roleName goes at index 0, matching the read in OnBeginGetUserCollectionFromRole.
            // Changing the order here without changing that method would pass the wrong value.
            base.InvokeAsync(this.onBeginGetUserCollectionFromRoleDelegate, new object[] {
                        roleName}, this.onEndGetUserCollectionFromRoleDelegate, this.onGetUserCollectionFromRoleCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Explicit interface member that sends the batch user lookup request over the channel
        /// unchanged.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginGetUserCollection(GetUserCollectionRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetUserCollection(request, callback, asyncState);
        }

        /// <summary>
        /// Wraps an XML element listing login names into the request Body. The element is passed as
        /// given, so its shape must match what the service expects.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetUserCollection(System.Xml.Linq.XElement userLoginNamesXml, System.AsyncCallback callback, object asyncState) {
            GetUserCollectionRequest inValue = new GetUserCollectionRequest();
            inValue.Body = new GetUserCollectionRequestBody();
            inValue.Body.userLoginNamesXml = userLoginNamesXml;
            return ((UserGroupSoap)(this)).BeginGetUserCollection(inValue, callback, asyncState);
        }
        
        /// <summary>
        /// Finishes the batch lookup and returns the raw response message. Errors from the call are
        /// thrown here.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetUserCollectionResponse UserGroupSoap.EndGetUserCollection(System.IAsyncResult result) {
            return base.Channel.EndGetUserCollection(result);
        }

        /// <summary>
        /// Extracts the result element from the response Body for the end delegate.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetUserCollection(System.IAsyncResult result) {
            GetUserCollectionResponse retVal = ((UserGroupSoap)(this)).EndGetUserCollection(result);
            return retVal.Body.GetUserCollectionResult;
        }

        /// <summary>
        /// Casts inValues[0] back to XElement. It holds the element GetUserCollectionAsync packed,
        /// so the cast matches the type passed in.
        /// </summary>
        private System.IAsyncResult OnBeginGetUserCollection(object[] inValues, System.AsyncCallback callback, object asyncState) {
            System.Xml.Linq.XElement userLoginNamesXml = ((System.Xml.Linq.XElement)(inValues[0]));
            return this.BeginGetUserCollection(userLoginNamesXml, callback, asyncState);
        }
        
        /// <summary>
        /// Packs the batch lookup result into the one-element array that ClientBase hands to the
        /// completed callback as Results.
        /// </summary>
        private System.Object[] OnEndGetUserCollection(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetUserCollection(result);
            object[] _argsOut = new object[1];
            _argsOut[0] = retVal;
            return _argsOut;
        }
        
        /// <summary>
        /// Raises GetUserCollectionCompleted with the results, error, cancellation flag and user
        /// state taken from ClientBase's completion arguments.
        /// </summary>
        private void OnGetUserCollectionCompleted(object state) {
            if ((this.GetUserCollectionCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetUserCollectionCompleted(this, new GetUserCollectionCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Overload without user state; forwards with null.
        /// </summary>
        public void GetUserCollectionAsync(System.Xml.Linq.XElement userLoginNamesXml) {
            this.GetUserCollectionAsync(userLoginNamesXml, null);
        }

        /// <summary>
        /// Starts the batch user lookup. The delegates are created once per client, and each call
        /// gets its own completion through InvokeAsync.
        /// </summary>
        public void GetUserCollectionAsync(System.Xml.Linq.XElement userLoginNamesXml, object userState) {
            if ((this.onBeginGetUserCollectionDelegate == null)) {
                this.onBeginGetUserCollectionDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginGetUserCollection);
            }
            if ((this.onEndGetUserCollectionDelegate == null)) {
                this.onEndGetUserCollectionDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndGetUserCollection);
            }
            if ((this.onGetUserCollectionCompletedDelegate == null)) {
                this.onGetUserCollectionCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetUserCollectionCompleted);
            }
            // The XElement is passed by reference in the array, not serialized yet. Changes made
            // to it before the request is sent may therefore be seen by the send.
            base.InvokeAsync(this.onBeginGetUserCollectionDelegate, new object[] {
                        userLoginNamesXml}, this.onEndGetUserCollectionDelegate, this.onGetUserCollectionCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Explicit interface member for the single user lookup; a pure pass-through to the
        /// channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginGetUserInfo(GetUserInfoRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetUserInfo(request, callback, asyncState);
        }

        /// <summary>
        /// Builds the request for one user, keyed by the login name alone.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetUserInfo(string userLoginName, System.AsyncCallback callback, object asyncState) {
            GetUserInfoRequest inValue = new GetUserInfoRequest();
            inValue.Body = new GetUserInfoRequestBody();
            inValue.Body.userLoginName = userLoginName;
            return ((UserGroupSoap)(this)).BeginGetUserInfo(inValue, callback, asyncState);
        }
        
        /// <summary>
        /// Completes the single user lookup and returns the response message, throwing if the call
        /// failed.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetUserInfoResponse UserGroupSoap.EndGetUserInfo(System.IAsyncResult result) {
            return base.Channel.EndGetUserInfo(result);
        }

        /// <summary>
        /// Turns the response into the XML element that describes the user.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetUserInfo(System.IAsyncResult result) {
            GetUserInfoResponse retVal = ((UserGroupSoap)(this)).EndGetUserInfo(result);
            return retVal.Body.GetUserInfoResult;
        }

        /// <summary>
        /// inValues[0] is the login name placed there by GetUserInfoAsync.
        /// </summary>
        private System.IAsyncResult OnBeginGetUserInfo(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string userLoginName = ((string)(inValues[0]));
            return this.BeginGetUserInfo(userLoginName, callback, asyncState);
        }
        
        /// <summary>
        /// Returns a one-element array holding the user's XML, for the completed event to expose.
        /// </summary>
        private System.Object[] OnEndGetUserInfo(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetUserInfo(result);
            object[] _argsOut = new object[1];
            _argsOut[0] = retVal;
            return _argsOut;
        }
        
        /// <summary>
        /// Raises GetUserInfoCompleted only if a handler is attached. Otherwise the result is
        /// dropped after the call.
        /// </summary>
        private void OnGetUserInfoCompleted(object state) {
            if ((this.GetUserInfoCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetUserInfoCompleted(this, new GetUserInfoCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Forwards with a null user state.
        /// </summary>
        public void GetUserInfoAsync(string userLoginName) {
            this.GetUserInfoAsync(userLoginName, null);
        }

        /// <summary>
        /// Starts the single user lookup asynchronously, with lazily created delegates shared by
        /// all calls of this operation on this client.
        /// </summary>
        public void GetUserInfoAsync(string userLoginName, object userState) {
            if ((this.onBeginGetUserInfoDelegate == null)) {
                this.onBeginGetUserInfoDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginGetUserInfo);
            }
            if ((this.onEndGetUserInfoDelegate == null)) {
                this.onEndGetUserInfoDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndGetUserInfo);
            }
            if ((this.onGetUserInfoCompletedDelegate == null)) {
                this.onGetUserInfoCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetUserInfoCompleted);
            }
            // One-element argument array; index 0 is the login name.
            base.InvokeAsync(this.onBeginGetUserInfoDelegate, new object[] {
                        userLoginName}, this.onEndGetUserInfoDelegate, this.onGetUserInfoCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Explicit interface member that sends the add-to-group request to the channel as built.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginAddUserToGroup(AddUserToGroupRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginAddUserToGroup(request, callback, asyncState);
        }
        
        /// <summary>
        /// Copies all five values into the request Body under matching field names. Nothing here
        /// checks or trims them, so null or empty strings go to the service as given.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginAddUserToGroup(string groupName, string userName, string userLoginName, string userEmail, string userNotes, System.AsyncCallback callback, object asyncState) {
            AddUserToGroupRequest inValue = new AddUserToGroupRequest();
            inValue.Body = new AddUserToGroupRequestBody();
            inValue.Body.groupName = groupName;
            inValue.Body.userName = userName;
            inValue.Body.userLoginName = userLoginName;
            inValue.Body.userEmail = userEmail;
            inValue.Body.userNotes = userNotes;
            return ((UserGroupSoap)(this)).BeginAddUserToGroup(inValue, callback, asyncState);
        }
        
        /// <summary>
        /// Returns the add-to-group response. It carries no result the client uses, but calling End
        /// is still needed to complete the call and surface any fault.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AddUserToGroupResponse UserGroupSoap.EndAddUserToGroup(System.IAsyncResult result) {
            return base.Channel.EndAddUserToGroup(result);
        }
        
        /// <summary>
        /// Completes the add-to-group call and discards the response, keeping only the exception
        /// path.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void EndAddUserToGroup(System.IAsyncResult result) {
            ((UserGroupSoap)(this)).EndAddUserToGroup(result);
        }
        
        /// <summary>
        /// Unpacks five strings by position: 0 group, 1 user name, 2 login name, 3 email, 4 notes.
        /// This order must match the array built in AddUserToGroupAsync, or the values would be
        /// swapped silently, since all five are strings.
        /// </summary>
        private System.IAsyncResult OnBeginAddUserToGroup(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string groupName = ((string)(inValues[0]));
            string userName = ((string)(inValues[1]));
            string userLoginName = ((string)(inValues[2]));
            string userEmail = ((string)(inValues[3]));
            string userNotes = ((string)(inValues[4]));
            return this.BeginAddUserToGroup(groupName, userName, userLoginName, userEmail, userNotes, callback, asyncState);
        }
        
        /// <summary>
        /// Returns null rather than an array because the operation has no result to report. The
        /// completed callback never reads Results for this call.
        /// </summary>
        private System.Object[] OnEndAddUserToGroup(System.IAsyncResult result) {
            this.EndAddUserToGroup(result);
            return null;
        }
        
        /// <summary>
        /// For an operation without results, the event uses plain AsyncCompletedEventArgs, so
        /// handlers inspect only Error, Cancelled and UserState.
        /// </summary>
        private void OnAddUserToGroupCompleted(object state) {
            if ((this.AddUserToGroupCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                // Results from ClientBase are ignored here; they are null anyway, because
                // OnEndAddUserToGroup returns null.
                this.AddUserToGroupCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Forwards all five values with a null user state.
        /// </summary>
        public void AddUserToGroupAsync(string groupName, string userName, string userLoginName, string userEmail, string userNotes) {
            this.AddUserToGroupAsync(groupName, userName, userLoginName, userEmail, userNotes, null);
        }
        
        /// <summary>
        /// Starts adding one user to a group. Success is signalled by a completed event whose Error
        /// is null, since there is no returned data.
        /// </summary>
        public void AddUserToGroupAsync(string groupName, string userName, string userLoginName, string userEmail, string userNotes, object userState) {
            if ((this.onBeginAddUserToGroupDelegate == null)) {
                this.onBeginAddUserToGroupDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginAddUserToGroup);
            }
            if ((this.onEndAddUserToGroupDelegate == null)) {
                this.onEndAddUserToGroupDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndAddUserToGroup);
            }
            if ((this.onAddUserToGroupCompletedDelegate == null)) {
                this.onAddUserToGroupCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnAddUserToGroupCompleted);
            }
            // The array order must stay group, user name, login name, email, notes, which is what
            // OnBeginAddUserToGroup reads by index. For example, a user's email sits at index 3.
            base.InvokeAsync(this.onBeginAddUserToGroupDelegate, new object[] {
                        groupName,
                        userName,
                        userLoginName,
                        userEmail,
                        userNotes}, this.onEndAddUserToGroupDelegate, this.onAddUserToGroupCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Explicit interface member for adding several users to a group; forwards the request as
        /// built.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginAddUserCollectionToGroup(AddUserCollectionToGroupRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginAddUserCollectionToGroup(request, callback, asyncState);
        }
        
        /// <summary>
        /// Puts the group name and the XML element listing the users into the Body. The element is
        /// not checked here, so its format must match what the service expects.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginAddUserCollectionToGroup(string groupName, System.Xml.Linq.XElement usersInfoXml, System.AsyncCallback callback, object asyncState) {
            AddUserCollectionToGroupRequest inValue = new AddUserCollectionToGroupRequest();
            inValue.Body = new AddUserCollectionToGroupRequestBody();
            inValue.Body.groupName = groupName;
            inValue.Body.usersInfoXml = usersInfoXml;
            return ((UserGroupSoap)(this)).BeginAddUserCollectionToGroup(inValue, callback, asyncState);
        }
        
        /// <summary>
        /// Returns the response message of the batch add; faults are thrown from here.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AddUserCollectionToGroupResponse UserGroupSoap.EndAddUserCollectionToGroup(System.IAsyncResult result) {
            return base.Channel.EndAddUserCollectionToGroup(result);
        }
        
        /// <summary>
        /// Completes the batch add and keeps nothing but a possible exception.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void EndAddUserCollectionToGroup(System.IAsyncResult result) {
            ((UserGroupSoap)(this)).EndAddUserCollectionToGroup(result);
        }
        
        /// <summary>
        /// Index 0 is the group name and index 1 the users element, in the order
        /// AddUserCollectionToGroupAsync packs them.
        /// </summary>
        private System.IAsyncResult OnBeginAddUserCollectionToGroup(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string groupName = ((string)(inValues[0]));
            System.Xml.Linq.XElement usersInfoXml = ((System.Xml.Linq.XElement)(inValues[1]));
            return this.BeginAddUserCollectionToGroup(groupName, usersInfoXml, callback, asyncState);
        }
        
        /// <summary>
        /// No result for this operation, so null is returned and the event reports only Error,
        /// Cancelled and UserState.
        /// </summary>
        private System.Object[] OnEndAddUserCollectionToGroup(System.IAsyncResult result) {
            this.EndAddUserCollectionToGroup(result);
            return null;
        }
        
        /// <summary>
        /// Raises AddUserCollectionToGroupCompleted, skipping the call when no handler is
        /// subscribed.
        /// </summary>
        private void OnAddUserCollectionToGroupCompleted(object state) {
            if ((this.AddUserCollectionToGroupCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.AddUserCollectionToGroupCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Overload without user state.
        /// </summary>
        public void AddUserCollectionToGroupAsync(string groupName, System.Xml.Linq.XElement usersInfoXml) {
            this.AddUserCollectionToGroupAsync(groupName, usersInfoXml, null);
        }
        
        /// <summary>
        /// Starts the batch add-to-group call, creating the begin, end and completed delegates on
        /// its first use.
        /// </summary>
        public void AddUserCollectionToGroupAsync(string groupName, System.Xml.Linq.XElement usersInfoXml, object userState) {
            if ((this.onBeginAddUserCollectionToGroupDelegate == null)) {
                this.onBeginAddUserCollectionToGroupDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginAddUserCollectionToGroup);
            }
            if ((this.onEndAddUserCollectionToGroupDelegate == null)) {
                this.onEndAddUserCollectionToGroupDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndAddUserCollectionToGroup);
            }
            if ((this.onAddUserCollectionToGroupCompletedDelegate == null)) {
                this.onAddUserCollectionToGroupCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnAddUserCollectionToGroupCompleted);
            }
            base.InvokeAsync(this.onBeginAddUserCollectionToGroupDelegate, new object[] {
                        groupName,
                        usersInfoXml}, this.onEndAddUserCollectionToGroupDelegate, this.onAddUserCollectionToGroupCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Explicit interface member for adding one user to a role; a direct channel pass-through.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginAddUserToRole(AddUserToRoleRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginAddUserToRole(request, callback, asyncState);
        }
        
        /// <summary>
        /// Same five-field layout as the group variant, except that roleName replaces groupName in
        /// the Body.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginAddUserToRole(string roleName, string userName, string userLoginName, string userEmail, string userNotes, System.AsyncCallback callback, object asyncState) {
            AddUserToRoleRequest inValue = new AddUserToRoleRequest();
            inValue.Body = new AddUserToRoleRequestBody();
            inValue.Body.roleName = roleName;
            inValue.Body.userName = userName;
            inValue.Body.userLoginName = userLoginName;
            inValue.Body.userEmail = userEmail;
            inValue.Body.userNotes = userNotes;
            return ((UserGroupSoap)(this)).BeginAddUserToRole(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AddUserToRoleResponse UserGroupSoap.EndAddUserToRole(System.IAsyncResult result) {
            return base.Channel.EndAddUserToRole(result);
        }
        
        /// <summary>
        /// Completes the add-to-role call. Calling End is still what surfaces a service fault.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void EndAddUserToRole(System.IAsyncResult result) {
            ((UserGroupSoap)(this)).EndAddUserToRole(result);
        }
        
        /// <summary>
        /// Reads role, user name, login name, email and notes from indexes 0 to 4. The order must
        /// match AddUserToRoleAsync, since a swap between two strings would not fail a cast.
        /// </summary>
        private System.IAsyncResult OnBeginAddUserToRole(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string roleName = ((string)(inValues[0]));
            string userName = ((string)(inValues[1]));
            string userLoginName = ((string)(inValues[2]));
            string userEmail = ((string)(inValues[3]));
            string userNotes = ((string)(inValues[4]));
            return this.BeginAddUserToRole(roleName, userName, userLoginName, userEmail, userNotes, callback, asyncState);
        }
        
        /// <summary>
        /// Returns null; there is no result to hand to the completed event.
        /// </summary>
        private System.Object[] OnEndAddUserToRole(System.IAsyncResult result) {
            this.EndAddUserToRole(result);
            return null;
        }
        
        /// <summary>
        /// Raises AddUserToRoleCompleted with AsyncCompletedEventArgs, so handlers check Error to
        /// find out whether the add succeeded.
        /// </summary>
        private void OnAddUserToRoleCompleted(object state) {
            if ((this.AddUserToRoleCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.AddUserToRoleCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Forwards with a null user state.
        /// </summary>
        public void AddUserToRoleAsync(string roleName, string userName, string userLoginName, string userEmail, string userNotes) {
            this.AddUserToRoleAsync(roleName, userName, userLoginName, userEmail, userNotes, null);
        }
        
        /// <summary>
        /// Starts adding a single user to a role asynchronously; completion is reported only
        /// through AddUserToRoleCompleted.
        /// </summary>
        public void AddUserToRoleAsync(string roleName, string userName, string userLoginName, string userEmail, string userNotes, object userState) {
            if ((this.onBeginAddUserToRoleDelegate == null)) {
                this.onBeginAddUserToRoleDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginAddUserToRole);
            }
            if ((this.onEndAddUserToRoleDelegate == null)) {
                this.onEndAddUserToRoleDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndAddUserToRole);
            }
            if ((this.onAddUserToRoleCompletedDelegate == null)) {
                this.onAddUserToRoleCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnAddUserToRoleCompleted);
            }
            base.InvokeAsync(this.onBeginAddUserToRoleDelegate, new object[] {
                        roleName,
                        userName,
                        userLoginName,
                        userEmail,
                        userNotes}, this.onEndAddUserToRoleDelegate, this.onAddUserToRoleCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Explicit interface member for adding several users to a role; forwards unchanged to the
        /// channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginAddUserCollectionToRole(AddUserCollectionToRoleRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginAddUserCollectionToRole(request, callback, asyncState);
        }
        
        /// <summary>
        /// Places the role name and the users XML element into the request Body without inspecting
        /// the element.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginAddUserCollectionToRole(string roleName, System.Xml.Linq.XElement usersInfoXml, System.AsyncCallback callback, object asyncState) {
            AddUserCollectionToRoleRequest inValue = new AddUserCollectionToRoleRequest();
            inValue.Body = new AddUserCollectionToRoleRequestBody();
            inValue.Body.roleName = roleName;
            inValue.Body.usersInfoXml = usersInfoXml;
            return ((UserGroupSoap)(this)).BeginAddUserCollectionToRole(inValue, callback, asyncState);
        }
        
        /// <summary>
        /// Returns the batch add-to-role response, throwing on faults.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AddUserCollectionToRoleResponse UserGroupSoap.EndAddUserCollectionToRole(System.IAsyncResult result) {
            return base.Channel.EndAddUserCollectionToRole(result);
        }
        
        /// <summary>
        /// Completes the batch add-to-role and discards the response.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void EndAddUserCollectionToRole(System.IAsyncResult result) {
            ((UserGroupSoap)(this)).EndAddUserCollectionToRole(result);
        }
        
        /// <summary>
        /// Index 0 is the role name and index 1 the users element, matching the array in
        /// AddUserCollectionToRoleAsync.
        /// </summary>
        private System.IAsyncResult OnBeginAddUserCollectionToRole(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string roleName = ((string)(inValues[0]));
            System.Xml.Linq.XElement usersInfoXml = ((System.Xml.Linq.XElement)(inValues[1]));
            return this.BeginAddUserCollectionToRole(roleName, usersInfoXml, callback, asyncState);
        }
        
        /// <summary>
        /// No result, so the end delegate returns null.
        /// </summary>
        private System.Object[] OnEndAddUserCollectionToRole(System.IAsyncResult result) {
            this.EndAddUserCollectionToRole(result);
            return null;
        }
        
        /// <summary>
        /// Raises AddUserCollectionToRoleCompleted when a handler exists, passing the error,
        /// cancellation flag and user state through unchanged.
        /// </summary>
        private void OnAddUserCollectionToRoleCompleted(object state) {
            if ((this.AddUserCollectionToRoleCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.AddUserCollectionToRoleCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Overload without user state.
        /// </summary>
        public void AddUserCollectionToRoleAsync(string roleName, System.Xml.Linq.XElement usersInfoXml) {
            this.AddUserCollectionToRoleAsync(roleName, usersInfoXml, null);
        }
        
        /// <summary>
        /// Starts the batch add-to-role call, reusing the delegates after the first call on this
        /// client.
        /// </summary>
        public void AddUserCollectionToRoleAsync(string roleName, System.Xml.Linq.XElement usersInfoXml, object userState) {
            if ((this.onBeginAddUserCollectionToRoleDelegate == null)) {
                this.onBeginAddUserCollectionToRoleDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginAddUserCollectionToRole);
            }
            if ((this.onEndAddUserCollectionToRoleDelegate == null)) {
                this.onEndAddUserCollectionToRoleDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndAddUserCollectionToRole);
            }
            if ((this.onAddUserCollectionToRoleCompletedDelegate == null)) {
                this.onAddUserCollectionToRoleCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnAddUserCollectionToRoleCompleted);
            }
            base.InvokeAsync(this.onBeginAddUserCollectionToRoleDelegate, new object[] {
                        roleName,
                        usersInfoXml}, this.onEndAddUserCollectionToRoleDelegate, this.onAddUserCollectionToRoleCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Explicit interface member for updating a user's details; forwards to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginUpdateUserInfo(UpdateUserInfoRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginUpdateUserInfo(request, callback, asyncState);
        }

        /// <summary>
        /// The user is identified by login name, and the other three values are the new name, email
        /// and notes. All four go into the Body as given.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginUpdateUserInfo(string userLoginName, string userName, string userEmail, string userNotes, System.AsyncCallback callback, object asyncState) {
            UpdateUserInfoRequest inValue = new UpdateUserInfoRequest();
            inValue.Body = new UpdateUserInfoRequestBody();
            inValue.Body.userLoginName = userLoginName;
            inValue.Body.userName = userName;
            inValue.Body.userEmail = userEmail;
            inValue.Body.userNotes = userNotes;
            return ((UserGroupSoap)(this)).BeginUpdateUserInfo(inValue, callback, asyncState);
        }

        /// <summary>
        /// Returns the update response; faults from the service are thrown here.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateUserInfoResponse UserGroupSoap.EndUpdateUserInfo(System.IAsyncResult result) {
            return base.Channel.EndUpdateUserInfo(result);
        }
        
        /// <summary>
        /// Completes the update and keeps only a possible exception.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void EndUpdateUserInfo(System.IAsyncResult result) {
            ((UserGroupSoap)(this)).EndUpdateUserInfo(result);
        }
        
        /// <summary>
        /// Reads four strings: 0 login name, 1 user name, 2 email, 3 notes. This layout differs
        /// from the add operations, which have five entries with the login name at index 2, so the
        /// two methods cannot share an argument array.
        /// </summary>
        private System.IAsyncResult OnBeginUpdateUserInfo(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string userLoginName = ((string)(inValues[0]));
            string userName = ((string)(inValues[1]));
            string userEmail = ((string)(inValues[2]));
            string userNotes = ((string)(inValues[3]));
            return this.BeginUpdateUserInfo(userLoginName, userName, userEmail, userNotes, callback, asyncState);
        }
        
        /// <summary>
        /// Returns null, since the update reports no data.
        /// </summary>
        private System.Object[] OnEndUpdateUserInfo(System.IAsyncResult result) {
            this.EndUpdateUserInfo(result);
            return null;
        }
        
        /// <summary>
        /// Raises UpdateUserInfoCompleted with plain AsyncCompletedEventArgs; a null Error means
        /// the update call completed without a fault.
        /// </summary>
        private void OnUpdateUserInfoCompleted(object state) {
            if ((this.UpdateUserInfoCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.UpdateUserInfoCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <summary>
        /// Forwards the four values with a null user state.
        /// </summary>
        public void UpdateUserInfoAsync(string userLoginName, string userName, string userEmail, string userNotes) {
            this.UpdateUserInfoAsync(userLoginName, userName, userEmail, userNotes, null);
        }

        /// <summary>
        /// Starts the update asynchronously, creating this operation's delegates on first use.
        /// </summary>
        public void UpdateUserInfoAsync(string userLoginName, string userName, string userEmail, string userNotes, object userState) {
            if ((this.onBeginUpdateUserInfoDelegate == null)) {
                this.onBeginUpdateUserInfoDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginUpdateUserInfo);
            }
            if ((this.onEndUpdateUserInfoDelegate == null)) {
                this.onEndUpdateUserInfoDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndUpdateUserInfo);
            }
            if ((this.onUpdateUserInfoCompletedDelegate == null)) {
                this.onUpdateUserInfoCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnUpdateUserInfoCompleted);
            }
            base.InvokeAsync(this.onBeginUpdateUserInfoDelegate, new object[] {
                        userLoginName,
                        userName,
                        userEmail,
                        userNotes}, this.onEndUpdateUserInfoDelegate, this.onUpdateUserInfoCompletedDelegate, userState);
        }
        
        /// <summary>
        /// Explicit interface member for removing a user from the site; forwards the request to the
        /// channel unchanged.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginRemoveUserFromSite(RemoveUserFromSiteRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginRemoveUserFromSite(request, callback, asyncState);
        }

        /// <summary>
        /// Builds the removal request keyed only by the login name.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginRemoveUserFromSite(string userLoginName, System.AsyncCallback callback, object asyncState) {
            RemoveUserFromSiteRequest inValue = new RemoveUserFromSiteRequest();
            inValue.Body = new RemoveUserFromSiteRequestBody();
            inValue.Body.userLoginName = userLoginName;
            return ((UserGroupSoap)(this)).BeginRemoveUserFromSite(inValue, callback, asyncState);
        }

        /// <summary>
        /// Returns the removal response, throwing if the service reported a fault.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        RemoveUserFromSiteResponse UserGroupSoap.EndRemoveUserFromSite(System.IAsyncResult result) {
            return base.Channel.EndRemoveUserFromSite(result);
        }
        
        /// <summary>
        /// Completes the removal and discards the response.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void EndRemoveUserFromSite(System.IAsyncResult result) {
            ((UserGroupSoap)(this)).EndRemoveUserFromSite(result);
        }
        
        /// <summary>
        /// inValues[0] is expected to hold the login name, as the begin delegate for this operation
        /// reads it.
        /// </summary>
        private System.IAsyncResult OnBeginRemoveUserFromSite(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string userLoginName = ((string)(inValues[0]));
            return this.BeginRemoveUserFromSite(userLoginName, callback, asyncState);
        }
        
        /// <summary>
        /// Removal has no result, so null is returned in place of a results array.
        /// </summary>
        private System.Object[] OnEndRemoveUserFromSite(System.IAsyncResult result) {
            this.EndRemoveUserFromSite(result);
            return null;
        }
    }
}
