/*
 * Wraps the group and role operations of a SOAP user-group service in the event-based asynchronous
 * pattern on top of a WCF ClientBase channel. Each operation follows the same chain. A public
 * XxxAsync method creates three cached delegates on first use and hands them to
 * ClientBase.InvokeAsync, with the arguments packed into an object array. The OnBegin delegate
 * unpacks that array by position and calls a private Begin overload, which builds the request
 * message and forwards it through the explicit interface member to base.Channel. When the call
 * finishes, the OnEnd delegate runs the End chain and returns a result array, and the OnCompleted
 * callback turns ClientBase's completion data into the operation's completed event.
 */
namespace Prirador.SharePoint.FileUploader.Services.UserGroup {
    public partial class UserGroupSoapClient : System.ServiceModel.ClientBase<UserGroupSoap>, UserGroupSoap {
        #region GetGroupCollectionFromRole

        /// <summary>
        /// Starts the role-based group lookup without blocking. userState is passed through
        /// untouched and comes back as UserState in the completion arguments, so a caller can tell
        /// overlapping calls apart.
        /// </summary>
        public void GetGroupCollectionFromRoleAsync(string roleName, object userState) {
            // Each of the three delegate fields is filled only when still null, so the first call
            // on a client builds them and later calls reuse the same instances.
            if ((this.onBeginGetGroupCollectionFromRoleDelegate == null)) {
                this.onBeginGetGroupCollectionFromRoleDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginGetGroupCollectionFromRole);
            }
            if ((this.onEndGetGroupCollectionFromRoleDelegate == null)) {
                this.onEndGetGroupCollectionFromRoleDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndGetGroupCollectionFromRole);
            }
            if ((this.onGetGroupCollectionFromRoleCompletedDelegate == null)) {
                this.onGetGroupCollectionFromRoleCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetGroupCollectionFromRoleCompleted);
            }
            // The single-element array is what the begin delegate receives as inValues; its layout
            // must match what that delegate reads.
            base.InvokeAsync(this.onBeginGetGroupCollectionFromRoleDelegate, new object[] {
                        roleName}, this.onEndGetGroupCollectionFromRoleDelegate, this.onGetGroupCollectionFromRoleCompletedDelegate, userState);
        }

        #endregion

        #region GetGroupCollectionFromUser

        /// <summary>
        /// Explicit interface implementation that only forwards the prepared request to the WCF
        /// channel; EditorBrowsable Advanced hides it from default IntelliSense listings.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginGetGroupCollectionFromUser(GetGroupCollectionFromUserRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetGroupCollectionFromUser(request, callback, asyncState);
        }

        /// <summary>
        /// Builds the request envelope from a plain login name: a new request, a fresh body and its
        /// userLoginName field. The cast to UserGroupSoap is needed because an explicitly
        /// implemented member can only be reached through the interface type; without the cast the
        /// call would not resolve to it.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetGroupCollectionFromUser(string userLoginName, System.AsyncCallback callback, object asyncState) {
            GetGroupCollectionFromUserRequest inValue = new GetGroupCollectionFromUserRequest();
            inValue.Body = new GetGroupCollectionFromUserRequestBody();
            inValue.Body.userLoginName = userLoginName;
            return ((UserGroupSoap)(this)).BeginGetGroupCollectionFromUser(inValue, callback, asyncState);
        }

        /// <summary>
        /// Completes the call through the channel; the returned response still wraps the result
        /// inside its Body.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetGroupCollectionFromUserResponse UserGroupSoap.EndGetGroupCollectionFromUser(System.IAsyncResult result) {
            return base.Channel.EndGetGroupCollectionFromUser(result);
        }

        /// <summary>
        /// Completes the call and unwraps the XElement from the response body. A fault raised by
        /// the channel's End method propagates out of here to the end delegate's caller.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetGroupCollectionFromUser(System.IAsyncResult result) {
            GetGroupCollectionFromUserResponse retVal = ((UserGroupSoap)(this)).EndGetGroupCollectionFromUser(result);
            return retVal.Body.GetGroupCollectionFromUserResult;
        }

        /// <summary>
        /// Begin delegate handed to InvokeAsync. inValues is the array built in
        /// GetGroupCollectionFromUserAsync, so index 0 holds userLoginName. A null entry passes
        /// through as a null login name, while a non-string entry would make the cast throw
        /// InvalidCastException.
        /// </summary>
        private System.IAsyncResult OnBeginGetGroupCollectionFromUser(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string userLoginName = ((string)(inValues[0]));
            return this.BeginGetGroupCollectionFromUser(userLoginName, callback, asyncState);
        }

        /// <summary>
        /// End delegate. It wraps the single XElement in a one-element array, which ClientBase
        /// stores as Results in its completion arguments. An exception thrown by the End call is
        /// caught by ClientBase and reported as Error rather than thrown to the caller of the Async
        /// method.
        /// </summary>
        private object[] OnEndGetGroupCollectionFromUser(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetGroupCollectionFromUser(result);
            return new object[] {
                    retVal};
        }

        /// <summary>
        /// Completion callback that ClientBase posts through the asynchronous operation it created
        /// for the call, normally on the synchronization context that started it. When nothing has
        /// subscribed to GetGroupCollectionFromUserCompleted, the result is dropped without notice.
        /// </summary>
        private void OnGetGroupCollectionFromUserCompleted(object state) {
            if ((this.GetGroupCollectionFromUserCompleted != null)) {
                // The state object is ClientBase's InvokeAsyncCompletedEventArgs; its fields are
                // copied one by one into the operation-specific event arguments.
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetGroupCollectionFromUserCompleted(this, new GetGroupCollectionFromUserCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Convenience overload with a null userState; two such calls in flight cannot be told
        /// apart in the completed handler.
        /// </summary>
        public void GetGroupCollectionFromUserAsync(string userLoginName) {
            this.GetGroupCollectionFromUserAsync(userLoginName, null);
        }

        /// <summary>
        /// Lazily creates and caches the begin, end and completion delegates, then starts the call.
        /// For example, two calls in a row with different login names reuse the same three delegate
        /// instances; only the argument array and userState differ per call.
        /// </summary>
        public void GetGroupCollectionFromUserAsync(string userLoginName, object userState) {
            if ((this.onBeginGetGroupCollectionFromUserDelegate == null)) {
                this.onBeginGetGroupCollectionFromUserDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginGetGroupCollectionFromUser);
            }
            if ((this.onEndGetGroupCollectionFromUserDelegate == null)) {
                this.onEndGetGroupCollectionFromUserDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndGetGroupCollectionFromUser);
            }
            if ((this.onGetGroupCollectionFromUserCompletedDelegate == null)) {
                this.onGetGroupCollectionFromUserCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetGroupCollectionFromUserCompleted);
            }
            // The array {userLoginName} is exactly what OnBeginGetGroupCollectionFromUser receives
            // as inValues.
            base.InvokeAsync(this.onBeginGetGroupCollectionFromUserDelegate, new object[] {
                        userLoginName}, this.onEndGetGroupCollectionFromUserDelegate, this.onGetGroupCollectionFromUserCompletedDelegate, userState);
        }

        #endregion

        #region GetGroupCollection

        /// <summary>
        /// Forwards the prepared GetGroupCollectionRequest unchanged to the WCF channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginGetGroupCollection(GetGroupCollectionRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetGroupCollection(request, callback, asyncState);
        }

        /// <summary>
        /// Places the caller's XElement into the request body as groupNamesXml. It then goes
        /// through the explicit interface member, which is reachable only via the interface cast.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetGroupCollection(System.Xml.Linq.XElement groupNamesXml, System.AsyncCallback callback, object asyncState) {
            GetGroupCollectionRequest inValue = new GetGroupCollectionRequest();
            inValue.Body = new GetGroupCollectionRequestBody();
            inValue.Body.groupNamesXml = groupNamesXml;
            return ((UserGroupSoap)(this)).BeginGetGroupCollection(inValue, callback, asyncState);
        }

        /// <summary>
        /// Channel-level end call; returns the whole response, not just the result element.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetGroupCollectionResponse UserGroupSoap.EndGetGroupCollection(System.IAsyncResult result) {
            return base.Channel.EndGetGroupCollection(result);
        }

        /// <summary>
        /// Completes the call through the channel and returns only GetGroupCollectionResult from
        /// the response body.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetGroupCollection(System.IAsyncResult result) {
            GetGroupCollectionResponse retVal = ((UserGroupSoap)(this)).EndGetGroupCollection(result);
            return retVal.Body.GetGroupCollectionResult;
        }

        /// <summary>
        /// Unpacks the XElement from slot 0; the cast requires GetGroupCollectionAsync to have put
        /// an XElement or null there.
        /// </summary>
        private System.IAsyncResult OnBeginGetGroupCollection(object[] inValues, System.AsyncCallback callback, object asyncState) {
            System.Xml.Linq.XElement groupNamesXml = ((System.Xml.Linq.XElement)(inValues[0]));
            return this.BeginGetGroupCollection(groupNamesXml, callback, asyncState);
        }

        /// <summary>
        /// Returns the result as a one-element array so that ClientBase can hand it to the
        /// completed handler as Results.
        /// </summary>
        private object[] OnEndGetGroupCollection(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetGroupCollection(result);
            return new object[] {
                    retVal};
        }

        /// <summary>
        /// Raises GetGroupCollectionCompleted only if a handler is attached. It passes Results,
        /// Error, Cancelled and UserState on in one event-arguments object.
        /// </summary>
        private void OnGetGroupCollectionCompleted(object state) {
            if ((this.GetGroupCollectionCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetGroupCollectionCompleted(this, new GetGroupCollectionCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Starts the lookup with no user state.
        /// </summary>
        public void GetGroupCollectionAsync(System.Xml.Linq.XElement groupNamesXml) {
            this.GetGroupCollectionAsync(groupNamesXml, null);
        }

        /// <summary>
        /// Same lazy set-up as the other operations: each delegate field is filled on first use and
        /// reused afterwards. InvokeAsync then runs the begin, end and completion steps in that
        /// order.
        /// </summary>
        public void GetGroupCollectionAsync(System.Xml.Linq.XElement groupNamesXml, object userState) {
            if ((this.onBeginGetGroupCollectionDelegate == null)) {
                this.onBeginGetGroupCollectionDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginGetGroupCollection);
            }
            if ((this.onEndGetGroupCollectionDelegate == null)) {
                this.onEndGetGroupCollectionDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndGetGroupCollection);
            }
            if ((this.onGetGroupCollectionCompletedDelegate == null)) {
                this.onGetGroupCollectionCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetGroupCollectionCompleted);
            }
            base.InvokeAsync(this.onBeginGetGroupCollectionDelegate, new object[] {
                        groupNamesXml}, this.onEndGetGroupCollectionDelegate, this.onGetGroupCollectionCompletedDelegate, userState);
        }

        #endregion

        #region GetGroupInfo

        /// <summary>
        /// Thin pass-through from the interface member to the channel for GetGroupInfo.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginGetGroupInfo(GetGroupInfoRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetGroupInfo(request, callback, asyncState);
        }

        /// <summary>
        /// Wraps groupName in a GetGroupInfoRequest and its body before forwarding. The interface
        /// cast selects the explicit member rather than this private overload.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetGroupInfo(string groupName, System.AsyncCallback callback, object asyncState) {
            GetGroupInfoRequest inValue = new GetGroupInfoRequest();
            inValue.Body = new GetGroupInfoRequestBody();
            inValue.Body.groupName = groupName;
            return ((UserGroupSoap)(this)).BeginGetGroupInfo(inValue, callback, asyncState);
        }

        /// <summary>
        /// Returns the channel's response; the private End method below pulls the result out of its
        /// body.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetGroupInfoResponse UserGroupSoap.EndGetGroupInfo(System.IAsyncResult result) {
            return base.Channel.EndGetGroupInfo(result);
        }

        /// <summary>
        /// Unwraps GetGroupInfoResult from the response body after the channel completes the call.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetGroupInfo(System.IAsyncResult result) {
            GetGroupInfoResponse retVal = ((UserGroupSoap)(this)).EndGetGroupInfo(result);
            return retVal.Body.GetGroupInfoResult;
        }

        /// <summary>
        /// Slot 0 of inValues is groupName, as packed by GetGroupInfoAsync.
        /// </summary>
        private System.IAsyncResult OnBeginGetGroupInfo(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string groupName = ((string)(inValues[0]));
            return this.BeginGetGroupInfo(groupName, callback, asyncState);
        }

        /// <summary>
        /// The single result element becomes the Results array of the completion arguments.
        /// </summary>
        private object[] OnEndGetGroupInfo(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetGroupInfo(result);
            return new object[] {
                    retVal};
        }

        /// <summary>
        /// Converts ClientBase's completion data into GetGroupInfoCompletedEventArgs. The whole
        /// step is skipped when no handler is attached.
        /// </summary>
        private void OnGetGroupInfoCompleted(object state) {
            if ((this.GetGroupInfoCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetGroupInfoCompleted(this, new GetGroupInfoCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// No-state overload; calls the full version with userState null.
        /// </summary>
        public void GetGroupInfoAsync(string groupName) {
            this.GetGroupInfoAsync(groupName, null);
        }

        /// <summary>
        /// Builds the three delegates on first use and starts the call with groupName as the only
        /// argument.
        /// </summary>
        public void GetGroupInfoAsync(string groupName, object userState) {
            if ((this.onBeginGetGroupInfoDelegate == null)) {
                this.onBeginGetGroupInfoDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginGetGroupInfo);
            }
            if ((this.onEndGetGroupInfoDelegate == null)) {
                this.onEndGetGroupInfoDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndGetGroupInfo);
            }
            if ((this.onGetGroupInfoCompletedDelegate == null)) {
                this.onGetGroupInfoCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetGroupInfoCompleted);
            }
            // groupName is packed alone in the array that OnBeginGetGroupInfo reads from index 0.
            base.InvokeAsync(this.onBeginGetGroupInfoDelegate, new object[] {
                        groupName}, this.onEndGetGroupInfoDelegate, this.onGetGroupInfoCompletedDelegate, userState);
        }

        #endregion

        #region AddGroup

        /// <summary>
        /// Forwards the filled AddGroupRequest to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginAddGroup(AddGroupRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginAddGroup(request, callback, asyncState);
        }

        /// <summary>
        /// Copies all five strings into the request body field by field. None is checked here, so
        /// null or empty values go to the service as given.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginAddGroup(string groupName, string ownerIdentifier, string ownerType, string defaultUserLoginName, string description, System.AsyncCallback callback, object asyncState) {
            AddGroupRequest inValue = new AddGroupRequest();
            inValue.Body = new AddGroupRequestBody();
            inValue.Body.groupName = groupName;
            inValue.Body.ownerIdentifier = ownerIdentifier;
            inValue.Body.ownerType = ownerType;
            inValue.Body.defaultUserLoginName = defaultUserLoginName;
            inValue.Body.description = description;
            return ((UserGroupSoap)(this)).BeginAddGroup(inValue, callback, asyncState);
        }

        /// <summary>
        /// Returns the channel's response object; the private EndAddGroup discards it.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AddGroupResponse UserGroupSoap.EndAddGroup(System.IAsyncResult result) {
            return base.Channel.EndAddGroup(result);
        }

        /// <summary>
        /// Completes the call and throws the response away, since AddGroup yields nothing to the
        /// caller. Calling it is still needed to finish the asynchronous operation and to surface a
        /// service fault as the completion Error.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void EndAddGroup(System.IAsyncResult result) {
            ((UserGroupSoap)(this)).EndAddGroup(result);
        }

        /// <summary>
        /// The five slots follow the order AddGroupAsync packs them in: 0 groupName, 1
        /// ownerIdentifier, 2 ownerType, 3 defaultUserLoginName, 4 description. All are strings, so
        /// swapping two entries still compiles and runs. The values would then land in the wrong
        /// request fields, for example the description ending up in ownerType.
        /// </summary>
        private System.IAsyncResult OnBeginAddGroup(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string groupName = ((string)(inValues[0]));
            string ownerIdentifier = ((string)(inValues[1]));
            string ownerType = ((string)(inValues[2]));
            string defaultUserLoginName = ((string)(inValues[3]));
            string description = ((string)(inValues[4]));
            return this.BeginAddGroup(groupName, ownerIdentifier, ownerType, defaultUserLoginName, description, callback, asyncState);
        }

        /// <summary>
        /// Returning null tells ClientBase there are no results; the completion then carries only
        /// error, cancellation and user state.
        /// </summary>
        private object[] OnEndAddGroup(System.IAsyncResult result) {
            this.EndAddGroup(result);
            return null;
        }

        /// <summary>
        /// Uses plain AsyncCompletedEventArgs because there is no result to pass on. A handler
        /// checks Error to learn whether the call succeeded.
        /// </summary>
        private void OnAddGroupCompleted(object state) {
            if ((this.AddGroupCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.AddGroupCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Convenience overload passing a null userState.
        /// </summary>
        public void AddGroupAsync(string groupName, string ownerIdentifier, string ownerType, string defaultUserLoginName, string description) {
            this.AddGroupAsync(groupName, ownerIdentifier, ownerType, defaultUserLoginName, description, null);
        }

        /// <summary>
        /// Creates the cached delegates on first use, then packs the five arguments in the fixed
        /// order that OnBeginAddGroup reads back.
        /// </summary>
        public void AddGroupAsync(string groupName, string ownerIdentifier, string ownerType, string defaultUserLoginName, string description, object userState) {
            if ((this.onBeginAddGroupDelegate == null)) {
                this.onBeginAddGroupDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginAddGroup);
            }
            if ((this.onEndAddGroupDelegate == null)) {
                this.onEndAddGroupDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndAddGroup);
            }
            if ((this.onAddGroupCompletedDelegate == null)) {
                this.onAddGroupCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnAddGroupCompleted);
            }
            // Array order here is the contract with OnBeginAddGroup; adding or reordering a
            // parameter means changing both places together.
            base.InvokeAsync(this.onBeginAddGroupDelegate, new object[] {
                        groupName,
                        ownerIdentifier,
                        ownerType,
                        defaultUserLoginName,
                        description}, this.onEndAddGroupDelegate, this.onAddGroupCompletedDelegate, userState);
        }

        #endregion

        #region AddGroupToRole

        /// <summary>
        /// Pass-through to the channel for AddGroupToRole.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginAddGroupToRole(AddGroupToRoleRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginAddGroupToRole(request, callback, asyncState);
        }

        /// <summary>
        /// Sets roleName and groupName on a new request body. Both are strings, so only their
        /// position in the call keeps them apart.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginAddGroupToRole(string roleName, string groupName, System.AsyncCallback callback, object asyncState) {
            AddGroupToRoleRequest inValue = new AddGroupToRoleRequest();
            inValue.Body = new AddGroupToRoleRequestBody();
            inValue.Body.roleName = roleName;
            inValue.Body.groupName = groupName;
            return ((UserGroupSoap)(this)).BeginAddGroupToRole(inValue, callback, asyncState);
        }

        /// <summary>
        /// Returns the raw response, which the private End method ignores.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AddGroupToRoleResponse UserGroupSoap.EndAddGroupToRole(System.IAsyncResult result) {
            return base.Channel.EndAddGroupToRole(result);
        }

        /// <summary>
        /// Completes the call without a return value; a fault from the channel still propagates
        /// from here and ends up as the completion Error.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void EndAddGroupToRole(System.IAsyncResult result) {
            ((UserGroupSoap)(this)).EndAddGroupToRole(result);
        }

        /// <summary>
        /// Index 0 is roleName and index 1 is groupName, matching the array in AddGroupToRoleAsync.
        /// For example, {"Readers", "Team"} sends roleName Readers and groupName Team.
        /// </summary>
        private System.IAsyncResult OnBeginAddGroupToRole(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string roleName = ((string)(inValues[0]));
            string groupName = ((string)(inValues[1]));
            return this.BeginAddGroupToRole(roleName, groupName, callback, asyncState);
        }

        /// <summary>
        /// A null result array: the operation reports nothing beyond its completion.
        /// </summary>
        private object[] OnEndAddGroupToRole(System.IAsyncResult result) {
            this.EndAddGroupToRole(result);
            return null;
        }

        /// <summary>
        /// Raises AddGroupToRoleCompleted with error, cancellation and user state only, and only
        /// when a handler is attached.
        /// </summary>
        private void OnAddGroupToRoleCompleted(object state) {
            if ((this.AddGroupToRoleCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.AddGroupToRoleCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Overload without user state.
        /// </summary>
        public void AddGroupToRoleAsync(string roleName, string groupName) {
            this.AddGroupToRoleAsync(roleName, groupName, null);
        }

        /// <summary>
        /// Lazy delegate set-up, followed by InvokeAsync with roleName first and groupName second.
        /// </summary>
        public void AddGroupToRoleAsync(string roleName, string groupName, object userState) {
            if ((this.onBeginAddGroupToRoleDelegate == null)) {
                this.onBeginAddGroupToRoleDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginAddGroupToRole);
            }
            if ((this.onEndAddGroupToRoleDelegate == null)) {
                this.onEndAddGroupToRoleDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndAddGroupToRole);
            }
            if ((this.onAddGroupToRoleCompletedDelegate == null)) {
                this.onAddGroupToRoleCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnAddGroupToRoleCompleted);
            }
            base.InvokeAsync(this.onBeginAddGroupToRoleDelegate, new object[] {
                        roleName,
                        groupName}, this.onEndAddGroupToRoleDelegate, this.onAddGroupToRoleCompletedDelegate, userState);
        }

        #endregion
        #region UpdateGroup

        /// <summary>
        /// Forwards UpdateGroupInfoRequest to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginUpdateGroupInfo(UpdateGroupInfoRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginUpdateGroupInfo(request, callback, asyncState);
        }

        /// <summary>
        /// Fills oldGroupName and groupName as separate body fields, alongside owner identifier,
        /// owner type and description. Unlike AddGroup, no default user login name is sent.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginUpdateGroupInfo(string oldGroupName, string groupName, string ownerIdentifier, string ownerType, string description, System.AsyncCallback callback, object asyncState) {
            UpdateGroupInfoRequest inValue = new UpdateGroupInfoRequest();
            inValue.Body = new UpdateGroupInfoRequestBody();
            inValue.Body.oldGroupName = oldGroupName;
            inValue.Body.groupName = groupName;
            inValue.Body.ownerIdentifier = ownerIdentifier;
            inValue.Body.ownerType = ownerType;
            inValue.Body.description = description;
            return ((UserGroupSoap)(this)).BeginUpdateGroupInfo(inValue, callback, asyncState);
        }

        /// <summary>
        /// Returns the response for the private End method, which discards it.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateGroupInfoResponse UserGroupSoap.EndUpdateGroupInfo(System.IAsyncResult result) {
            return base.Channel.EndUpdateGroupInfo(result);
        }

        /// <summary>
        /// Completes UpdateGroupInfo; the response carries nothing used here, but the call is
        /// needed to finish the operation and surface faults.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void EndUpdateGroupInfo(System.IAsyncResult result) {
            ((UserGroupSoap)(this)).EndUpdateGroupInfo(result);
        }

        /// <summary>
        /// The order is 0 oldGroupName, 1 groupName, 2 ownerIdentifier, 3 ownerType, 4 description,
        /// the same order UpdateGroupInfoAsync packs them in. Swapping slots 0 and 1 would exchange
        /// the two group names in the request without any error at this level.
        /// </summary>
        private System.IAsyncResult OnBeginUpdateGroupInfo(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string oldGroupName = ((string)(inValues[0]));
            string groupName = ((string)(inValues[1]));
            string ownerIdentifier = ((string)(inValues[2]));
            string ownerType = ((string)(inValues[3]));
            string description = ((string)(inValues[4]));
            return this.BeginUpdateGroupInfo(oldGroupName, groupName, ownerIdentifier, ownerType, description, callback, asyncState);
        }

        /// <summary>
        /// No results for ClientBase to report.
        /// </summary>
        private object[] OnEndUpdateGroupInfo(System.IAsyncResult result) {
            this.EndUpdateGroupInfo(result);
            return null;
        }

        /// <summary>
        /// Reports completion with plain AsyncCompletedEventArgs if UpdateGroupInfoCompleted has a
        /// handler.
        /// </summary>
        private void OnUpdateGroupInfoCompleted(object state) {
            if ((this.UpdateGroupInfoCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.UpdateGroupInfoCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Passes null as userState.
        /// </summary>
        public void UpdateGroupInfoAsync(string oldGroupName, string groupName, string ownerIdentifier, string ownerType, string description) {
            this.UpdateGroupInfoAsync(oldGroupName, groupName, ownerIdentifier, ownerType, description, null);
        }

        /// <summary>
        /// Creates the three delegates once per client and starts the call with the five values in
        /// the order OnBeginUpdateGroupInfo expects.
        /// </summary>
        public void UpdateGroupInfoAsync(string oldGroupName, string groupName, string ownerIdentifier, string ownerType, string description, object userState) {
            if ((this.onBeginUpdateGroupInfoDelegate == null)) {
                this.onBeginUpdateGroupInfoDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginUpdateGroupInfo);
            }
            if ((this.onEndUpdateGroupInfoDelegate == null)) {
                this.onEndUpdateGroupInfoDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndUpdateGroupInfo);
            }
            if ((this.onUpdateGroupInfoCompletedDelegate == null)) {
                this.onUpdateGroupInfoCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnUpdateGroupInfoCompleted);
            }
            base.InvokeAsync(this.onBeginUpdateGroupInfoDelegate, new object[] {
                        oldGroupName,
                        groupName,
                        ownerIdentifier,
                        ownerType,
                        description}, this.onEndUpdateGroupInfoDelegate, this.onUpdateGroupInfoCompletedDelegate, userState);
        }

        #endregion

        #region RemoveGroup

        /// <summary>
        /// Forwards the RemoveGroupRequest to the channel unchanged.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginRemoveGroup(RemoveGroupRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginRemoveGroup(request, callback, asyncState);
        }

        /// <summary>
        /// Puts groupName into a fresh request body; it is the only parameter this operation sends.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginRemoveGroup(string groupName, System.AsyncCallback callback, object asyncState) {
            RemoveGroupRequest inValue = new RemoveGroupRequest();
            inValue.Body = new RemoveGroupRequestBody();
            inValue.Body.groupName = groupName;
            return ((UserGroupSoap)(this)).BeginRemoveGroup(inValue, callback, asyncState);
        }

        /// <summary>
        /// Channel end call returning the response wrapper.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        RemoveGroupResponse UserGroupSoap.EndRemoveGroup(System.IAsyncResult result) {
            return base.Channel.EndRemoveGroup(result);
        }

        /// <summary>
        /// Completes RemoveGroup and discards the response; faults raised here reach the handler as
        /// Error.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void EndRemoveGroup(System.IAsyncResult result) {
            ((UserGroupSoap)(this)).EndRemoveGroup(result);
        }

        /// <summary>
        /// Reads groupName back from slot 0 of the array built in RemoveGroupAsync.
        /// </summary>
        private System.IAsyncResult OnBeginRemoveGroup(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string groupName = ((string)(inValues[0]));
            return this.BeginRemoveGroup(groupName, callback, asyncState);
        }

        /// <summary>
        /// Returns null because removal produces no result.
        /// </summary>
        private object[] OnEndRemoveGroup(System.IAsyncResult result) {
            this.EndRemoveGroup(result);
            return null;
        }

        /// <summary>
        /// Raises RemoveGroupCompleted with plain completion arguments when a handler is attached;
        /// a handler checks Error to learn whether the call succeeded.
        /// </summary>
        private void OnRemoveGroupCompleted(object state) {
            if ((this.RemoveGroupCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.RemoveGroupCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Overload without user state.
        /// </summary>
        public void RemoveGroupAsync(string groupName) {
            this.RemoveGroupAsync(groupName, null);
        }

        /// <summary>
        /// Same lazy creation of the begin, end and completion delegates, then InvokeAsync with the
        /// single groupName argument.
        /// </summary>
        public void RemoveGroupAsync(string groupName, object userState) {
            if ((this.onBeginRemoveGroupDelegate == null)) {
                this.onBeginRemoveGroupDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginRemoveGroup);
            }
            if ((this.onEndRemoveGroupDelegate == null)) {
                this.onEndRemoveGroupDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndRemoveGroup);
            }
            if ((this.onRemoveGroupCompletedDelegate == null)) {
                this.onRemoveGroupCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnRemoveGroupCompleted);
            }
            base.InvokeAsync(this.onBeginRemoveGroupDelegate, new object[] {
                        groupName}, this.onEndRemoveGroupDelegate, this.onRemoveGroupCompletedDelegate, userState);
        }

        #endregion

        #region RemoveGroupFromRole

        /// <summary>
        /// Pass-through to the channel for RemoveGroupFromRole.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginRemoveGroupFromRole(RemoveGroupFromRoleRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginRemoveGroupFromRole(request, callback, asyncState);
        }

        /// <summary>
        /// Sets roleName and groupName on a new body, mirroring BeginAddGroupToRole with the same
        /// argument order.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginRemoveGroupFromRole(string roleName, string groupName, System.AsyncCallback callback, object asyncState) {
            RemoveGroupFromRoleRequest inValue = new RemoveGroupFromRoleRequest();
            inValue.Body = new RemoveGroupFromRoleRequestBody();
            inValue.Body.roleName = roleName;
            inValue.Body.groupName = groupName;
            return ((UserGroupSoap)(this)).BeginRemoveGroupFromRole(inValue, callback, asyncState);
        }

        /// <summary>
        /// Returns the channel response, which the private End method ignores.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        RemoveGroupFromRoleResponse UserGroupSoap.EndRemoveGroupFromRole(System.IAsyncResult result) {
            return base.Channel.EndRemoveGroupFromRole(result);
        }

        /// <summary>
        /// Completes the call; the response is dropped and only faults matter.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void EndRemoveGroupFromRole(System.IAsyncResult result) {
            ((UserGroupSoap)(this)).EndRemoveGroupFromRole(result);
        }

        /// <summary>
        /// Index 0 is roleName and index 1 is groupName, as packed by RemoveGroupFromRoleAsync.
        /// </summary>
        private System.IAsyncResult OnBeginRemoveGroupFromRole(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string roleName = ((string)(inValues[0]));
            string groupName = ((string)(inValues[1]));
            return this.BeginRemoveGroupFromRole(roleName, groupName, callback, asyncState);
        }

        /// <summary>
        /// Null result array, since the operation returns nothing.
        /// </summary>
        private object[] OnEndRemoveGroupFromRole(System.IAsyncResult result) {
            this.EndRemoveGroupFromRole(result);
            return null;
        }

        /// <summary>
        /// Raises RemoveGroupFromRoleCompleted with error, cancellation and user state, when
        /// subscribed.
        /// </summary>
        private void OnRemoveGroupFromRoleCompleted(object state) {
            if ((this.RemoveGroupFromRoleCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.RemoveGroupFromRoleCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Overload without user state.
        /// </summary>
        public void RemoveGroupFromRoleAsync(string roleName, string groupName) {
            this.RemoveGroupFromRoleAsync(roleName, groupName, null);
        }

        /// <summary>
        /// Builds the cached delegates on first use and starts the call with roleName first and
        /// groupName second.
        /// </summary>
        public void RemoveGroupFromRoleAsync(string roleName, string groupName, object userState) {
            if ((this.onBeginRemoveGroupFromRoleDelegate == null)) {
                this.onBeginRemoveGroupFromRoleDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginRemoveGroupFromRole);
            }
            if ((this.onEndRemoveGroupFromRoleDelegate == null)) {
                this.onEndRemoveGroupFromRoleDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndRemoveGroupFromRole);
            }
            if ((this.onRemoveGroupFromRoleCompletedDelegate == null)) {
                this.onRemoveGroupFromRoleCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnRemoveGroupFromRoleCompleted);
            }
            base.InvokeAsync(this.onBeginRemoveGroupFromRoleDelegate, new object[] {
                        roleName,
                        groupName}, this.onEndRemoveGroupFromRoleDelegate, this.onRemoveGroupFromRoleCompletedDelegate, userState);
        }
        #endregion

        #region GetRoles

        /// <summary>
        /// Forwards the request to the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult UserGroupSoap.BeginGetRoleCollectionFromWeb(GetRoleCollectionFromWebRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetRoleCollectionFromWeb(request, callback, asyncState);
        }

        /// <summary>
        /// The request body is created but no field is set, because this operation takes no
        /// parameters.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetRoleCollectionFromWeb(System.AsyncCallback callback, object asyncState) {
            GetRoleCollectionFromWebRequest inValue = new GetRoleCollectionFromWebRequest();
            inValue.Body = new GetRoleCollectionFromWebRequestBody();
            return ((UserGroupSoap)(this)).BeginGetRoleCollectionFromWeb(inValue, callback, asyncState);
        }

        /// <summary>
        /// Returns the response wrapper from the channel.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetRoleCollectionFromWebResponse UserGroupSoap.EndGetRoleCollectionFromWeb(System.IAsyncResult result) {
            return base.Channel.EndGetRoleCollectionFromWeb(result);
        }

        /// <summary>
        /// Unwraps GetRoleCollectionFromWebResult from the response body.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetRoleCollectionFromWeb(System.IAsyncResult result) {
            GetRoleCollectionFromWebResponse retVal = ((UserGroupSoap)(this)).EndGetRoleCollectionFromWeb(result);
            return retVal.Body.GetRoleCollectionFromWebResult;
        }

        /// <summary>
        /// inValues is never read, which is why GetRoleCollectionFromWebAsync can pass null as the
        /// argument array.
        /// </summary>
        private System.IAsyncResult OnBeginGetRoleCollectionFromWeb(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return this.BeginGetRoleCollectionFromWeb(callback, asyncState);
        }

        /// <summary>
        /// Wraps the single result element so that ClientBase can report it as Results.
        /// </summary>
        private object[] OnEndGetRoleCollectionFromWeb(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetRoleCollectionFromWeb(result);
            return new object[] {
                    retVal};
        }

        /// <summary>
        /// Turns ClientBase's completion data into GetRoleCollectionFromWebCompletedEventArgs if a
        /// handler is attached; otherwise the result is dropped.
        /// </summary>
        private void OnGetRoleCollectionFromWebCompleted(object state) {
            if ((this.GetRoleCollectionFromWebCompleted != null)) {
                System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<UserGroupSoap>.InvokeAsyncCompletedEventArgs)(state));
                this.GetRoleCollectionFromWebCompleted(this, new GetRoleCollectionFromWebCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Overload without user state.
        /// </summary>
        public void GetRoleCollectionFromWebAsync() {
            this.GetRoleCollectionFromWebAsync(null);
        }

        /// <summary>
        /// Lazily creates the three delegates for this operation and reuses them on later calls.
        /// </summary>
        public void GetRoleCollectionFromWebAsync(object userState) {
            if ((this.onBeginGetRoleCollectionFromWebDelegate == null)) {
                this.onBeginGetRoleCollectionFromWebDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.BeginOperationDelegate(this.OnBeginGetRoleCollectionFromWeb);
            }
            if ((this.onEndGetRoleCollectionFromWebDelegate == null)) {
                this.onEndGetRoleCollectionFromWebDelegate = new System.ServiceModel.ClientBase<UserGroupSoap>.EndOperationDelegate(this.OnEndGetRoleCollectionFromWeb);
            }
            if ((this.onGetRoleCollectionFromWebCompletedDelegate == null)) {
                this.onGetRoleCollectionFromWebCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetRoleCollectionFromWebCompleted);
            }
            // null is passed as the argument array; this is fine only because
            // OnBeginGetRoleCollectionFromWeb never reads it.
            base.InvokeAsync(this.onBeginGetRoleCollectionFromWebDelegate, null, this.onEndGetRoleCollectionFromWebDelegate, this.onGetRoleCollectionFromWebCompletedDelegate, userState);
        }
        #endregion
    }
}
