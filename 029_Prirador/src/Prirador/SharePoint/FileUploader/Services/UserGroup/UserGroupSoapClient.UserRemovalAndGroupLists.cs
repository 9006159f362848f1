/*
 * Implements one part of a WCF SOAP client. It removes users from a site, a web, a group or a
 * role, either one login or an XML collection of logins, and it reads group collections for the
 * site, the web or a role. Each operation runs the same chain. A public ...Async method caches
 * three delegates and hands them to ClientBase.InvokeAsync, which calls an OnBegin adapter that
 * unpacks the object[] arguments. That adapter calls a lowercase onBegin helper that wraps the
 * arguments in a request message with a Body, and then the explicit interface member that forwards
 * to base.Channel. When the channel finishes, the OnEnd adapter runs the matching end chain and
 * returns null for removals or a one-element array holding the XElement result for group queries.
 * InvokeAsync then posts the Completed callback, which turns InvokeAsyncCompletedEventArgs into
 * the public event's arguments.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;

namespace Prirador.SharePoint.FileUploader.Services.UserGroup
{
    public partial class UserGroupSoapClient : ClientBase<UserGroupSoap>, UserGroupSoap
    {
        /// <summary>
        /// InvokeAsync posts this SendOrPostCallback when the remove-from-site call ends.
        /// ClientBase posts it through the synchronization context captured when the call started,
        /// so a UI handler runs on the thread that started the call. If no handler is attached, the
        /// outcome is discarded, including any error.
        /// </summary>
        private void OnRemoveUserFromSiteCompleted(object state)
        {
            if (this.RemoveUserFromSiteCompleted != null)
            {
                // InvokeAsync hands over state as InvokeAsyncCompletedEventArgs. A removal yields
                // no results, so only Error, Cancelled and UserState carry over into the plain
                // AsyncCompletedEventArgs.
                InvokeAsyncCompletedEventArgs e = (InvokeAsyncCompletedEventArgs)state;
                this.RemoveUserFromSiteCompleted(this, new AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Convenience overload. With a null userState, a handler cannot tell overlapping
        /// remove-from-site calls apart by UserState.
        /// </summary>
        public void RemoveUserFromSiteAsync(string userLoginName)
        {
            this.RemoveUserFromSiteAsync(userLoginName, null);
        }

        public void RemoveUserFromSiteAsync(string userLoginName, object userState)
        {
            // The three delegates are created on the first call and kept in fields, so later calls
            // on the same client reuse them. Each one is bound to this instance's adapter methods.
            if (this.onBeginRemoveUserFromSiteDelegate == null)
            {
                this.onBeginRemoveUserFromSiteDelegate = new BeginOperationDelegate(OnBeginRemoveUserFromSite);
            }
            if (this.onEndRemoveUserFromSiteDelegate == null)
            {
                this.onEndRemoveUserFromSiteDelegate = new EndOperationDelegate(OnEndRemoveUserFromSite);
            }
            if (this.onRemoveUserFromSiteCompletedDelegate == null)
            {
                this.onRemoveUserFromSiteCompletedDelegate = new SendOrPostCallback(OnRemoveUserFromSiteCompleted);
            }
            // The login goes into a one-element object[] whose position must match the index the
            // begin adapter reads back. userState is not sent to the service; it only travels to
            // the Completed event's UserState.
            base.InvokeAsync(this.onBeginRemoveUserFromSiteDelegate, new object[]
            {
                userLoginName
            }, this.onEndRemoveUserFromSiteDelegate, this.onRemoveUserFromSiteCompletedDelegate, userState);
        }

        /// <summary>
        /// Explicit interface member, reachable only through a UserGroupSoap reference. It passes
        /// the ready request and the callback supplied by InvokeAsync straight to the channel.
        /// EditorBrowsable(Advanced) hides it from default IntelliSense listings.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        IAsyncResult UserGroupSoap.BeginRemoveUserCollectionFromSite(RemoveUserCollectionFromSiteRequest request, AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginRemoveUserCollectionFromSite(request, callback, asyncState);
        }

        /// <summary>
        /// Builds the RemoveUserCollectionFromSiteRequest from the XElement of login names. The
        /// XElement is stored in the new Body as given, with no check for null or for its shape.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private IAsyncResult onBeginRemoveUserCollectionFromSite(XElement userLoginNamesXml, AsyncCallback callback, object asyncState)
        {
            RemoveUserCollectionFromSiteRequest inValue = new RemoveUserCollectionFromSiteRequest();
            inValue.Body = new RemoveUserCollectionFromSiteRequestBody();
            inValue.Body.userLoginNamesXml = userLoginNamesXml;
            // The cast is needed because an explicitly implemented interface member cannot be
            // called through this directly. It routes the request to the channel-forwarding member
            // above.
            return ((UserGroupSoap)this).BeginRemoveUserCollectionFromSite(inValue, callback, asyncState);
        }

        /// <summary>
        /// Completes the channel call. A SOAP fault or communication failure from the service is
        /// thrown here, in the end step rather than at the begin call.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        RemoveUserCollectionFromSiteResponse UserGroupSoap.EndRemoveUserCollectionFromSite(IAsyncResult result)
        {
            return base.Channel.EndRemoveUserCollectionFromSite(result);
        }

        /// <summary>
        /// The response object is not used and is discarded. End must still be called so the
        /// asynchronous call completes and any failure reaches InvokeAsync, which reports it as
        /// Error.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private void onEndRemoveUserCollectionFromSite(IAsyncResult result)
        {
            ((UserGroupSoap)this).EndRemoveUserCollectionFromSite(result);
        }

        /// <summary>
        /// Adapter with the BeginOperationDelegate shape. It reads inValues[0], which
        /// RemoveUserCollectionFromSiteAsync filled with the XElement, and casts it back; a null
        /// entry stays null after the cast.
        /// </summary>
        private IAsyncResult OnBeginRemoveUserCollectionFromSite(object[] inValues, AsyncCallback callback, object asyncState)
        {
            XElement userLoginNamesXml = (XElement)inValues[0];
            return this.onBeginRemoveUserCollectionFromSite(userLoginNamesXml, callback, asyncState);
        }

        /// <summary>
        /// Returning null tells InvokeAsync there are no results, so e.Results is null in the
        /// Completed callback for this operation.
        /// </summary>
        private object[] OnEndRemoveUserCollectionFromSite(IAsyncResult result)
        {
            this.onEndRemoveUserCollectionFromSite(result);
            return null;
        }

        /// <summary>
        /// Raised after the collection removal finishes. Handlers should check e.Error first,
        /// because a failed call still arrives here rather than throwing at the caller.
        /// </summary>
        private void OnRemoveUserCollectionFromSiteCompleted(object state)
        {
            if (this.RemoveUserCollectionFromSiteCompleted != null)
            {
                InvokeAsyncCompletedEventArgs e = (InvokeAsyncCompletedEventArgs)state;
                this.RemoveUserCollectionFromSiteCompleted(this, new AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Starts the collection removal with no userState. The XElement is only carried along by
        /// reference here; it is first read when the request Body is built.
        /// </summary>
        public void RemoveUserCollectionFromSiteAsync(XElement userLoginNamesXml)
        {
            this.RemoveUserCollectionFromSiteAsync(userLoginNamesXml, null);
        }

        /// <summary>
        /// Caches the delegates on first use, then packs the single XElement argument. The method
        /// returns as soon as the call is started; the outcome arrives only through
        /// RemoveUserCollectionFromSiteCompleted.
        /// </summary>
        public void RemoveUserCollectionFromSiteAsync(XElement userLoginNamesXml, object userState)
        {
            if (this.onBeginRemoveUserCollectionFromSiteDelegate == null)
            {
                this.onBeginRemoveUserCollectionFromSiteDelegate = new BeginOperationDelegate(OnBeginRemoveUserCollectionFromSite);
            }
            if (this.onEndRemoveUserCollectionFromSiteDelegate == null)
            {
                this.onEndRemoveUserCollectionFromSiteDelegate = new EndOperationDelegate(OnEndRemoveUserCollectionFromSite);
            }
            if (this.onRemoveUserCollectionFromSiteCompletedDelegate == null)
            {
                this.onRemoveUserCollectionFromSiteCompletedDelegate = new SendOrPostCallback(OnRemoveUserCollectionFromSiteCompleted);
            }
            // The array holds one item, the XElement at index 0, which
            // OnBeginRemoveUserCollectionFromSite casts back.
            base.InvokeAsync(this.onBeginRemoveUserCollectionFromSiteDelegate, new object[]
            {
                userLoginNamesXml
            }, this.onEndRemoveUserCollectionFromSiteDelegate, this.onRemoveUserCollectionFromSiteCompletedDelegate, userState);
        }

        /// <summary>
        /// Forwards the remove-from-web request to the channel unchanged, together with the
        /// InvokeAsync callback and async state.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        IAsyncResult UserGroupSoap.BeginRemoveUserFromWeb(RemoveUserFromWebRequest request, AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginRemoveUserFromWeb(request, callback, asyncState);
        }

        /// <summary>
        /// Wraps one login name in a RemoveUserFromWebRequest Body. The string is passed on as
        /// given, so null or empty values reach the service unchanged.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private IAsyncResult onBeginRemoveUserFromWeb(string userLoginName, AsyncCallback callback, object asyncState)
        {
            RemoveUserFromWebRequest inValue = new RemoveUserFromWebRequest();
            inValue.Body = new RemoveUserFromWebRequestBody();
            inValue.Body.userLoginName = userLoginName;
            // Routed through the interface cast so the explicit implementation, and from it
            // base.Channel, performs the call.
            return ((UserGroupSoap)this).BeginRemoveUserFromWeb(inValue, callback, asyncState);
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        RemoveUserFromWebResponse UserGroupSoap.EndRemoveUserFromWeb(IAsyncResult result)
        {
            // Ends the remove-from-web call; exceptions raised by the service call come out of
            // this step.
            return base.Channel.EndRemoveUserFromWeb(result);
        }

        /// <summary>
        /// Calls End only for its side effects of finishing the call and raising failures; the
        /// returned response carries nothing this client reads.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private void onEndRemoveUserFromWeb(IAsyncResult result)
        {
            ((UserGroupSoap)this).EndRemoveUserFromWeb(result);
        }

        /// <summary>
        /// Reads the login from index 0, where RemoveUserFromWebAsync placed it, then continues
        /// into the typed begin helper.
        /// </summary>
        private IAsyncResult OnBeginRemoveUserFromWeb(object[] inValues, AsyncCallback callback, object asyncState)
        {
            string userLoginName = (string)inValues[0];
            return this.onBeginRemoveUserFromWeb(userLoginName, callback, asyncState);
        }

        /// <summary>
        /// A null result array means the Completed callback gets no results, matching the
        /// void-style remove-from-web operation.
        /// </summary>
        private object[] OnEndRemoveUserFromWeb(IAsyncResult result)
        {
            this.onEndRemoveUserFromWeb(result);
            return null;
        }

        /// <summary>
        /// Converts the internal completion state into the public event. Nothing is raised if
        /// RemoveUserFromWebCompleted has no subscribers.
        /// </summary>
        private void OnRemoveUserFromWebCompleted(object state)
        {
            if (this.RemoveUserFromWebCompleted != null)
            {
                InvokeAsyncCompletedEventArgs e = (InvokeAsyncCompletedEventArgs)state;
                this.RemoveUserFromWebCompleted(this, new AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Forwards with a null userState, so handlers receive UserState == null for calls started
        /// this way.
        /// </summary>
        public void RemoveUserFromWebAsync(string userLoginName)
        {
            this.RemoveUserFromWebAsync(userLoginName, null);
        }

        /// <summary>
        /// Lazily creates the begin, end and completion delegates for remove-from-web and reuses
        /// them on later calls.
        /// </summary>
        public void RemoveUserFromWebAsync(string userLoginName, object userState)
        {
            if (this.onBeginRemoveUserFromWebDelegate == null)
            {
                this.onBeginRemoveUserFromWebDelegate = new BeginOperationDelegate(OnBeginRemoveUserFromWeb);
            }
            if (this.onEndRemoveUserFromWebDelegate == null)
            {
                this.onEndRemoveUserFromWebDelegate = new EndOperationDelegate(OnEndRemoveUserFromWeb);
            }
            if (this.onRemoveUserFromWebCompletedDelegate == null)
            {
                this.onRemoveUserFromWebCompletedDelegate = new SendOrPostCallback(OnRemoveUserFromWebCompleted);
            }
            // Packs the login into a one-element array for OnBeginRemoveUserFromWeb to read at
            // index 0.
            base.InvokeAsync(this.onBeginRemoveUserFromWebDelegate, new object[]
            {
                userLoginName
            }, this.onEndRemoveUserFromWebDelegate, this.onRemoveUserFromWebCompletedDelegate, userState);
        }

        /// <summary>
        /// Passes the remove-from-group request straight to the channel; no validation happens in
        /// this client.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        IAsyncResult UserGroupSoap.BeginRemoveUserFromGroup(RemoveUserFromGroupRequest request, AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginRemoveUserFromGroup(request, callback, asyncState);
        }

        /// <summary>
        /// Builds the request Body with the group name first and the login second. Both are plain
        /// strings, so the compiler cannot catch swapped arguments.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private IAsyncResult onBeginRemoveUserFromGroup(string groupName, string userLoginName, AsyncCallback callback, object asyncState)
        {
            RemoveUserFromGroupRequest inValue = new RemoveUserFromGroupRequest();
            inValue.Body = new RemoveUserFromGroupRequestBody();
            inValue.Body.groupName = groupName;
            inValue.Body.userLoginName = userLoginName;
            // The interface cast reaches the explicit channel-forwarding member declared just
            // above.
            return ((UserGroupSoap)this).BeginRemoveUserFromGroup(inValue, callback, asyncState);
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        RemoveUserFromGroupResponse UserGroupSoap.EndRemoveUserFromGroup(IAsyncResult result)
        {
            // Finishes the remove-from-group call on the channel. A fault thrown here becomes
            // e.Error in the Completed callback.
            return base.Channel.EndRemoveUserFromGroup(result);
        }

        /// <summary>
        /// Discards the remove-from-group response after completing the call.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private void onEndRemoveUserFromGroup(IAsyncResult result)
        {
            ((UserGroupSoap)this).EndRemoveUserFromGroup(result);
        }

        /// <summary>
        /// The indexes must mirror the array built in RemoveUserFromGroupAsync. For example,
        /// RemoveUserFromGroupAsync("Editors", "user1") packs {"Editors", "user1"}, so index 0
        /// becomes groupName and index 1 becomes userLoginName. Reordering one side only would send
        /// the login as the group name, with no cast error because both are strings.
        /// </summary>
        private IAsyncResult OnBeginRemoveUserFromGroup(object[] inValues, AsyncCallback callback, object asyncState)
        {
            string groupName = (string)inValues[0];
            string userLoginName = (string)inValues[1];
            return this.onBeginRemoveUserFromGroup(groupName, userLoginName, callback, asyncState);
        }

        /// <summary>
        /// No results are produced for a group removal, so null is returned as the result array.
        /// </summary>
        private object[] OnEndRemoveUserFromGroup(IAsyncResult result)
        {
            this.onEndRemoveUserFromGroup(result);
            return null;
        }

        /// <summary>
        /// Raises RemoveUserFromGroupCompleted with the error, cancel flag and userState of the
        /// finished call.
        /// </summary>
        private void OnRemoveUserFromGroupCompleted(object state)
        {
            if (this.RemoveUserFromGroupCompleted != null)
            {
                InvokeAsyncCompletedEventArgs e = (InvokeAsyncCompletedEventArgs)state;
                this.RemoveUserFromGroupCompleted(this, new AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Two-argument form; it supplies a null userState.
        /// </summary>
        public void RemoveUserFromGroupAsync(string groupName, string userLoginName)
        {
            this.RemoveUserFromGroupAsync(groupName, userLoginName, null);
        }

        /// <summary>
        /// Same lazy delegate caching as the other operations, using the remove-from-group fields.
        /// </summary>
        public void RemoveUserFromGroupAsync(string groupName, string userLoginName, object userState)
        {
            if (this.onBeginRemoveUserFromGroupDelegate == null)
            {
                this.onBeginRemoveUserFromGroupDelegate = new BeginOperationDelegate(OnBeginRemoveUserFromGroup);
            }
            if (this.onEndRemoveUserFromGroupDelegate == null)
            {
                this.onEndRemoveUserFromGroupDelegate = new EndOperationDelegate(OnEndRemoveUserFromGroup);
            }
            if (this.onRemoveUserFromGroupCompletedDelegate == null)
            {
                this.onRemoveUserFromGroupCompletedDelegate = new SendOrPostCallback(OnRemoveUserFromGroupCompleted);
            }
            // Order here is groupName then userLoginName, which is the order
            // OnBeginRemoveUserFromGroup reads back.
            base.InvokeAsync(this.onBeginRemoveUserFromGroupDelegate, new object[]
            {
                groupName,
                userLoginName
            }, this.onEndRemoveUserFromGroupDelegate, this.onRemoveUserFromGroupCompletedDelegate, userState);
        }

        /// <summary>
        /// Hands the group collection-removal request to the channel as built.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        IAsyncResult UserGroupSoap.BeginRemoveUserCollectionFromGroup(RemoveUserCollectionFromGroupRequest request, AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginRemoveUserCollectionFromGroup(request, callback, asyncState);
        }

        /// <summary>
        /// Puts the group name and the XML list of logins into one request Body, so a single
        /// service call covers the whole collection.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private IAsyncResult onBeginRemoveUserCollectionFromGroup(string groupName, XElement userLoginNamesXml, AsyncCallback callback, object asyncState)
        {
            RemoveUserCollectionFromGroupRequest inValue = new RemoveUserCollectionFromGroupRequest();
            inValue.Body = new RemoveUserCollectionFromGroupRequestBody();
            inValue.Body.groupName = groupName;
            inValue.Body.userLoginNamesXml = userLoginNamesXml;
            // Calls the explicit member through the interface, since it is not reachable through
            // this.
            return ((UserGroupSoap)this).BeginRemoveUserCollectionFromGroup(inValue, callback, asyncState);
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        RemoveUserCollectionFromGroupResponse UserGroupSoap.EndRemoveUserCollectionFromGroup(IAsyncResult result)
        {
            // Ends the call on the channel; failures of the collection removal come out of this
            // step.
            return base.Channel.EndRemoveUserCollectionFromGroup(result);
        }

        /// <summary>
        /// The response is ignored after End completes the call.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private void onEndRemoveUserCollectionFromGroup(IAsyncResult result)
        {
            ((UserGroupSoap)this).EndRemoveUserCollectionFromGroup(result);
        }

        /// <summary>
        /// Unpacks by position: index 0 is cast to string for groupName and index 1 to XElement for
        /// the login list. A wrong type at either index would throw InvalidCastException inside
        /// InvokeAsync, not at the public call.
        /// </summary>
        private IAsyncResult OnBeginRemoveUserCollectionFromGroup(object[] inValues, AsyncCallback callback, object asyncState)
        {
            string groupName = (string)inValues[0];
            XElement userLoginNamesXml = (XElement)inValues[1];
            return this.onBeginRemoveUserCollectionFromGroup(groupName, userLoginNamesXml, callback, asyncState);
        }

        /// <summary>
        /// Reports no results to InvokeAsync, in line with the other removals.
        /// </summary>
        private object[] OnEndRemoveUserCollectionFromGroup(IAsyncResult result)
        {
            this.onEndRemoveUserCollectionFromGroup(result);
            return null;
        }

        /// <summary>
        /// Publishes completion of the group collection removal. Nothing is raised when no handler
        /// is attached.
        /// </summary>
        private void OnRemoveUserCollectionFromGroupCompleted(object state)
        {
            if (this.RemoveUserCollectionFromGroupCompleted != null)
            {
                InvokeAsyncCompletedEventArgs e = (InvokeAsyncCompletedEventArgs)state;
                this.RemoveUserCollectionFromGroupCompleted(this, new AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Starts the call without a userState.
        /// </summary>
        public void RemoveUserCollectionFromGroupAsync(string groupName, XElement userLoginNamesXml)
        {
            this.RemoveUserCollectionFromGroupAsync(groupName, userLoginNamesXml, null);
        }

        /// <summary>
        /// Reuses cached delegates when present; otherwise it creates them before the first
        /// InvokeAsync call.
        /// </summary>
        public void RemoveUserCollectionFromGroupAsync(string groupName, XElement userLoginNamesXml, object userState)
        {
            if (this.onBeginRemoveUserCollectionFromGroupDelegate == null)
            {
                this.onBeginRemoveUserCollectionFromGroupDelegate = new BeginOperationDelegate(OnBeginRemoveUserCollectionFromGroup);
            }
            if (this.onEndRemoveUserCollectionFromGroupDelegate == null)
            {
                this.onEndRemoveUserCollectionFromGroupDelegate = new EndOperationDelegate(OnEndRemoveUserCollectionFromGroup);
            }
            if (this.onRemoveUserCollectionFromGroupCompletedDelegate == null)
            {
                this.onRemoveUserCollectionFromGroupCompletedDelegate = new SendOrPostCallback(OnRemoveUserCollectionFromGroupCompleted);
            }
            // Array order is group name, then XElement, which are the indexes
            // OnBeginRemoveUserCollectionFromGroup expects.
            base.InvokeAsync(this.onBeginRemoveUserCollectionFromGroupDelegate, new object[]
            {
                groupName,
                userLoginNamesXml
            }, this.onEndRemoveUserCollectionFromGroupDelegate, this.onRemoveUserCollectionFromGroupCompletedDelegate, userState);
        }

        /// <summary>
        /// Forwards the remove-from-role request to the channel.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        IAsyncResult UserGroupSoap.BeginRemoveUserFromRole(RemoveUserFromRoleRequest request, AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginRemoveUserFromRole(request, callback, asyncState);
        }

        /// <summary>
        /// Fills a RemoveUserFromRoleRequest Body with the role name and login, in that parameter
        /// order.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private IAsyncResult onBeginRemoveUserFromRole(string roleName, string userLoginName, AsyncCallback callback, object asyncState)
        {
            RemoveUserFromRoleRequest inValue = new RemoveUserFromRoleRequest();
            inValue.Body = new RemoveUserFromRoleRequestBody();
            inValue.Body.roleName = roleName;
            inValue.Body.userLoginName = userLoginName;
            // The interface cast dispatches to the explicit channel forwarder.
            return ((UserGroupSoap)this).BeginRemoveUserFromRole(inValue, callback, asyncState);
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        RemoveUserFromRoleResponse UserGroupSoap.EndRemoveUserFromRole(IAsyncResult result)
        {
            // Completes remove-from-role on the channel; service errors are thrown here.
            return base.Channel.EndRemoveUserFromRole(result);
        }

        /// <summary>
        /// Finishes the call and drops the response.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private void onEndRemoveUserFromRole(IAsyncResult result)
        {
            ((UserGroupSoap)this).EndRemoveUserFromRole(result);
        }

        /// <summary>
        /// Index 0 holds the role name and index 1 the login, as packed by RemoveUserFromRoleAsync.
        /// For example, ("Readers", "user1") yields roleName "Readers".
        /// </summary>
        private IAsyncResult OnBeginRemoveUserFromRole(object[] inValues, AsyncCallback callback, object asyncState)
        {
            string roleName = (string)inValues[0];
            string userLoginName = (string)inValues[1];
            return this.onBeginRemoveUserFromRole(roleName, userLoginName, callback, asyncState);
        }

        /// <summary>
        /// Returns null because removing a user from a role yields nothing to pass to handlers.
        /// </summary>
        private object[] OnEndRemoveUserFromRole(IAsyncResult result)
        {
            this.onEndRemoveUserFromRole(result);
            return null;
        }

        /// <summary>
        /// Turns the posted state into RemoveUserFromRoleCompleted arguments when a handler exists.
        /// </summary>
        private void OnRemoveUserFromRoleCompleted(object state)
        {
            if (this.RemoveUserFromRoleCompleted != null)
            {
                InvokeAsyncCompletedEventArgs e = (InvokeAsyncCompletedEventArgs)state;
                this.RemoveUserFromRoleCompleted(this, new AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Overload without userState; it delegates to the three-argument form.
        /// </summary>
        public void RemoveUserFromRoleAsync(string roleName, string userLoginName)
        {
            this.RemoveUserFromRoleAsync(roleName, userLoginName, null);
        }

        /// <summary>
        /// Creates the role-removal delegates once per client instance and reuses them afterwards.
        /// </summary>
        public void RemoveUserFromRoleAsync(string roleName, string userLoginName, object userState)
        {
            if (this.onBeginRemoveUserFromRoleDelegate == null)
            {
                this.onBeginRemoveUserFromRoleDelegate = new BeginOperationDelegate(OnBeginRemoveUserFromRole);
            }
            if (this.onEndRemoveUserFromRoleDelegate == null)
            {
                this.onEndRemoveUserFromRoleDelegate = new EndOperationDelegate(OnEndRemoveUserFromRole);
            }
            if (this.onRemoveUserFromRoleCompletedDelegate == null)
            {
                this.onRemoveUserFromRoleCompletedDelegate = new SendOrPostCallback(OnRemoveUserFromRoleCompleted);
            }
            // Role name first, login second, matching the reads in OnBeginRemoveUserFromRole.
            base.InvokeAsync(this.onBeginRemoveUserFromRoleDelegate, new object[]
            {
                roleName,
                userLoginName
            }, this.onEndRemoveUserFromRoleDelegate, this.onRemoveUserFromRoleCompletedDelegate, userState);
        }

        /// <summary>
        /// Channel forwarder for removing a collection of users from a role.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        IAsyncResult UserGroupSoap.BeginRemoveUserCollectionFromRole(RemoveUserCollectionFromRoleRequest request, AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginRemoveUserCollectionFromRole(request, callback, asyncState);
        }

        /// <summary>
        /// Combines the role name and the XML login list into one request Body.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private IAsyncResult onBeginRemoveUserCollectionFromRole(string roleName, XElement userLoginNamesXml, AsyncCallback callback, object asyncState)
        {
            RemoveUserCollectionFromRoleRequest inValue = new RemoveUserCollectionFromRoleRequest();
            inValue.Body = new RemoveUserCollectionFromRoleRequestBody();
            inValue.Body.roleName = roleName;
            inValue.Body.userLoginNamesXml = userLoginNamesXml;
            // Goes through the interface so the explicit member above performs the channel call.
            return ((UserGroupSoap)this).BeginRemoveUserCollectionFromRole(inValue, callback, asyncState);
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        RemoveUserCollectionFromRoleResponse UserGroupSoap.EndRemoveUserCollectionFromRole(IAsyncResult result)
        {
            // Ends the role collection removal; any fault is thrown here and later reported as
            // Error.
            return base.Channel.EndRemoveUserCollectionFromRole(result);
        }

        /// <summary>
        /// Completes the call; the response content is not used.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private void onEndRemoveUserCollectionFromRole(IAsyncResult result)
        {
            ((UserGroupSoap)this).EndRemoveUserCollectionFromRole(result);
        }

        /// <summary>
        /// Casts index 0 to string and index 1 to XElement, in the order
        /// RemoveUserCollectionFromRoleAsync packs them.
        /// </summary>
        private IAsyncResult OnBeginRemoveUserCollectionFromRole(object[] inValues, AsyncCallback callback, object asyncState)
        {
            string roleName = (string)inValues[0];
            XElement userLoginNamesXml = (XElement)inValues[1];
            return this.onBeginRemoveUserCollectionFromRole(roleName, userLoginNamesXml, callback, asyncState);
        }

        /// <summary>
        /// Null result array, because this removal returns nothing to the caller.
        /// </summary>
        private object[] OnEndRemoveUserCollectionFromRole(IAsyncResult result)
        {
            this.onEndRemoveUserCollectionFromRole(result);
            return null;
        }

        /// <summary>
        /// Raises RemoveUserCollectionFromRoleCompleted with the finished call's status when
        /// subscribed.
        /// </summary>
        private void OnRemoveUserCollectionFromRoleCompleted(object state)
        {
            if (this.RemoveUserCollectionFromRoleCompleted != null)
            {
                InvokeAsyncCompletedEventArgs e = (InvokeAsyncCompletedEventArgs)state;
                this.RemoveUserCollectionFromRoleCompleted(this, new AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Starts the role collection removal with a null userState.
        /// </summary>
        public void RemoveUserCollectionFromRoleAsync(string roleName, XElement userLoginNamesXml)
        {
            this.RemoveUserCollectionFromRoleAsync(roleName, userLoginNamesXml, null);
        }

        /// <summary>
        /// Caches the delegates on first use, then starts the call; the method returns before the
        /// service responds.
        /// </summary>
        public void RemoveUserCollectionFromRoleAsync(string roleName, XElement userLoginNamesXml, object userState)
        {
            if (this.onBeginRemoveUserCollectionFromRoleDelegate == null)
            {
                this.onBeginRemoveUserCollectionFromRoleDelegate = new BeginOperationDelegate(OnBeginRemoveUserCollectionFromRole);
            }
            if (this.onEndRemoveUserCollectionFromRoleDelegate == null)
            {
                this.onEndRemoveUserCollectionFromRoleDelegate = new EndOperationDelegate(OnEndRemoveUserCollectionFromRole);
            }
            if (this.onRemoveUserCollectionFromRoleCompletedDelegate == null)
            {
                this.onRemoveUserCollectionFromRoleCompletedDelegate = new SendOrPostCallback(OnRemoveUserCollectionFromRoleCompleted);
            }
            // Packs role name then XElement for the begin adapter.
            base.InvokeAsync(this.onBeginRemoveUserCollectionFromRoleDelegate, new object[]
            {
                roleName,
                userLoginNamesXml
            }, this.onEndRemoveUserCollectionFromRoleDelegate, this.onRemoveUserCollectionFromRoleCompletedDelegate, userState);
        }

        /// <summary>
        /// Channel forwarder for the site-wide group query.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        IAsyncResult UserGroupSoap.BeginGetGroupCollectionFromSite(GetGroupCollectionFromSiteRequest request, AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginGetGroupCollectionFromSite(request, callback, asyncState);
        }

        /// <summary>
        /// This query takes no arguments, so the request gets an empty Body only.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private IAsyncResult onBeginGetGroupCollectionFromSite(AsyncCallback callback, object asyncState)
        {
            GetGroupCollectionFromSiteRequest inValue = new GetGroupCollectionFromSiteRequest();
            inValue.Body = new GetGroupCollectionFromSiteRequestBody();
            return ((UserGroupSoap)this).BeginGetGroupCollectionFromSite(inValue, callback, asyncState);
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        GetGroupCollectionFromSiteResponse UserGroupSoap.EndGetGroupCollectionFromSite(IAsyncResult result)
        {
            // Ends the site group query and returns the whole response message.
            return base.Channel.EndGetGroupCollectionFromSite(result);
        }

        /// <summary>
        /// Keeps only the result XElement from the response Body and drops the message wrapper.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private XElement onEndGetGroupCollectionFromSite(IAsyncResult result)
        {
            GetGroupCollectionFromSiteResponse retVal = ((UserGroupSoap)this).EndGetGroupCollectionFromSite(result);
            return retVal.Body.GetGroupCollectionFromSiteResult;
        }

        /// <summary>
        /// inValues is ignored here, which is why GetGroupCollectionFromSiteAsync can pass null for
        /// it.
        /// </summary>
        private IAsyncResult OnBeginGetGroupCollectionFromSite(object[] inValues, AsyncCallback callback, object asyncState)
        {
            return this.onBeginGetGroupCollectionFromSite(callback, asyncState);
        }

        /// <summary>
        /// Wraps the single XElement in a one-element array, so Results[0] is the group collection
        /// XML handed on as e.Results.
        /// </summary>
        private object[] OnEndGetGroupCollectionFromSite(IAsyncResult result)
        {
            XElement retVal = this.onEndGetGroupCollectionFromSite(result);
            return new object[]
            {
                retVal
            };
        }

        /// <summary>
        /// Unlike the removals, this builds the typed GetGroupCollectionFromSiteCompletedEventArgs
        /// and passes e.Results, so handlers can reach the returned XML.
        /// </summary>
        private void OnGetGroupCollectionFromSiteCompleted(object state)
        {
            if (this.GetGroupCollectionFromSiteCompleted != null)
            {
                InvokeAsyncCompletedEventArgs e = (InvokeAsyncCompletedEventArgs)state;
                this.GetGroupCollectionFromSiteCompleted(this, new GetGroupCollectionFromSiteCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Starts the site group query with no userState.
        /// </summary>
        public void GetGroupCollectionFromSiteAsync()
        {
            this.GetGroupCollectionFromSiteAsync(null);
        }

        /// <summary>
        /// Creates the site-query delegates once and reuses them afterwards.
        /// </summary>
        public void GetGroupCollectionFromSiteAsync(object userState)
        {
            if (this.onBeginGetGroupCollectionFromSiteDelegate == null)
            {
                this.onBeginGetGroupCollectionFromSiteDelegate = new BeginOperationDelegate(OnBeginGetGroupCollectionFromSite);
            }
            if (this.onEndGetGroupCollectionFromSiteDelegate == null)
            {
                this.onEndGetGroupCollectionFromSiteDelegate = new EndOperationDelegate(OnEndGetGroupCollectionFromSite);
            }
            if (this.onGetGroupCollectionFromSiteCompletedDelegate == null)
            {
                this.onGetGroupCollectionFromSiteCompletedDelegate = new SendOrPostCallback(OnGetGroupCollectionFromSiteCompleted);
            }
            // null is passed as the argument array because the begin adapter reads no inputs.
            // Adding a parameter would require an array here and an index read in
            // OnBeginGetGroupCollectionFromSite.
            base.InvokeAsync(this.onBeginGetGroupCollectionFromSiteDelegate, null, this.onEndGetGroupCollectionFromSiteDelegate, this.onGetGroupCollectionFromSiteCompletedDelegate, userState);
        }

        /// <summary>
        /// Channel forwarder for the group query on the web.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        IAsyncResult UserGroupSoap.BeginGetGroupCollectionFromWeb(GetGroupCollectionFromWebRequest request, AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginGetGroupCollectionFromWeb(request, callback, asyncState);
        }

        /// <summary>
        /// Parameterless like the site query, so only an empty Body is attached.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private IAsyncResult onBeginGetGroupCollectionFromWeb(AsyncCallback callback, object asyncState)
        {
            GetGroupCollectionFromWebRequest inValue = new GetGroupCollectionFromWebRequest();
            inValue.Body = new GetGroupCollectionFromWebRequestBody();
            return ((UserGroupSoap)this).BeginGetGroupCollectionFromWeb(inValue, callback, asyncState);
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        GetGroupCollectionFromWebResponse UserGroupSoap.EndGetGroupCollectionFromWeb(IAsyncResult result)
        {
            // Ends the web group query on the channel.
            return base.Channel.EndGetGroupCollectionFromWeb(result);
        }

        /// <summary>
        /// Pulls GetGroupCollectionFromWebResult out of the response Body.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private XElement onEndGetGroupCollectionFromWeb(IAsyncResult result)
        {
            GetGroupCollectionFromWebResponse retVal = ((UserGroupSoap)this).EndGetGroupCollectionFromWeb(result);
            return retVal.Body.GetGroupCollectionFromWebResult;
        }

        /// <summary>
        /// Ignores inValues, which GetGroupCollectionFromWebAsync sets to null.
        /// </summary>
        private IAsyncResult OnBeginGetGroupCollectionFromWeb(object[] inValues, AsyncCallback callback, object asyncState)
        {
            return this.onBeginGetGroupCollectionFromWeb(callback, asyncState);
        }

        /// <summary>
        /// Returns the web's group XML as the only element of the results array.
        /// </summary>
        private object[] OnEndGetGroupCollectionFromWeb(IAsyncResult result)
        {
            XElement retVal = this.onEndGetGroupCollectionFromWeb(result);
            return new object[]
            {
                retVal
            };
        }

        /// <summary>
        /// Raises GetGroupCollectionFromWebCompleted with the results array, error, cancel flag and
        /// userState.
        /// </summary>
        private void OnGetGroupCollectionFromWebCompleted(object state)
        {
            if (this.GetGroupCollectionFromWebCompleted != null)
            {
                InvokeAsyncCompletedEventArgs e = (InvokeAsyncCompletedEventArgs)state;
                this.GetGroupCollectionFromWebCompleted(this, new GetGroupCollectionFromWebCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Overload that supplies a null userState.
        /// </summary>
        public void GetGroupCollectionFromWebAsync()
        {
            this.GetGroupCollectionFromWebAsync(null);
        }

        /// <summary>
        /// Creates and caches the delegates for the web group query on first use.
        /// </summary>
        public void GetGroupCollectionFromWebAsync(object userState)
        {
            if (this.onBeginGetGroupCollectionFromWebDelegate == null)
            {
                this.onBeginGetGroupCollectionFromWebDelegate = new BeginOperationDelegate(OnBeginGetGroupCollectionFromWeb);
            }
            if (this.onEndGetGroupCollectionFromWebDelegate == null)
            {
                this.onEndGetGroupCollectionFromWebDelegate = new EndOperationDelegate(OnEndGetGroupCollectionFromWeb);
            }
            if (this.onGetGroupCollectionFromWebCompletedDelegate == null)
            {
                this.onGetGroupCollectionFromWebCompletedDelegate = new SendOrPostCallback(OnGetGroupCollectionFromWebCompleted);
            }
            // No arguments are packed; null stands for the empty argument list.
            base.InvokeAsync(this.onBeginGetGroupCollectionFromWebDelegate, null, this.onEndGetGroupCollectionFromWebDelegate, this.onGetGroupCollectionFromWebCompletedDelegate, userState);
        }

        /// <summary>
        /// Channel forwarder for the group query filtered by role.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        IAsyncResult UserGroupSoap.BeginGetGroupCollectionFromRole(GetGroupCollectionFromRoleRequest request, AsyncCallback callback, object asyncState)
        {
            return base.Channel.BeginGetGroupCollectionFromRole(request, callback, asyncState);
        }

        /// <summary>
        /// Puts the role name into the request Body; it is the only input of this query.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private IAsyncResult onBeginGetGroupCollectionFromRole(string roleName, AsyncCallback callback, object asyncState)
        {
            GetGroupCollectionFromRoleRequest inValue = new GetGroupCollectionFromRoleRequest();
            inValue.Body = new GetGroupCollectionFromRoleRequestBody();
            inValue.Body.roleName = roleName;
            // The interface cast reaches the explicit forwarding member.
            return ((UserGroupSoap)this).BeginGetGroupCollectionFromRole(inValue, callback, asyncState);
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        GetGroupCollectionFromRoleResponse UserGroupSoap.EndGetGroupCollectionFromRole(IAsyncResult result)
        {
            // Ends the role group query; a fault from the service is thrown here.
            return base.Channel.EndGetGroupCollectionFromRole(result);
        }

        /// <summary>
        /// Extracts GetGroupCollectionFromRoleResult from the response Body.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private XElement onEndGetGroupCollectionFromRole(IAsyncResult result)
        {
            GetGroupCollectionFromRoleResponse retVal = ((UserGroupSoap)this).EndGetGroupCollectionFromRole(result);
            return retVal.Body.GetGroupCollectionFromRoleResult;
        }

        /// <summary>
        /// Reads the role name from inValues[0].
        /// </summary>
        private IAsyncResult OnBeginGetGroupCollectionFromRole(object[] inValues, AsyncCallback callback, object asyncState)
        {
            string roleName = (string)inValues[0];
            return this.onBeginGetGroupCollectionFromRole(roleName, callback, asyncState);
        }

        /// <summary>
        /// Returns a one-element array holding the XML of groups for the role.
        /// </summary>
        private object[] OnEndGetGroupCollectionFromRole(IAsyncResult result)
        {
            XElement retVal = this.onEndGetGroupCollectionFromRole(result);
            return new object[]
            {
                retVal
            };
        }

        /// <summary>
        /// Builds GetGroupCollectionFromRoleCompletedEventArgs from the posted state only when a
        /// handler is subscribed.
        /// </summary>
        private void OnGetGroupCollectionFromRoleCompleted(object state)
        {
            if (this.GetGroupCollectionFromRoleCompleted != null)
            {
                InvokeAsyncCompletedEventArgs e = (InvokeAsyncCompletedEventArgs)state;
                this.GetGroupCollectionFromRoleCompleted(this, new GetGroupCollectionFromRoleCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }

        /// <summary>
        /// Forwards with a null userState, so completions of calls started here carry a null
        /// UserState.
        /// </summary>
        public void GetGroupCollectionFromRoleAsync(string roleName)
        {
            this.GetGroupCollectionFromRoleAsync(roleName, null);
        }
    }
}
