// The rest of the UserGroup.asmx client, written from its callers (ResourceInfoLoader, MainPage): the
// contract and the two user-collection operations they call, in the Silverlight async shape, and the
// messages that UserGroupSoapClient.cs's channel names and no folder defines.
namespace Prirador.SharePoint.ResourceUtilizationView.Services.UserGroup
{
    using System;
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Xml.Linq;

    /// <summary>
    /// ConfigurationName "UserGroupSoap" is the contract name a client configuration would use to
    /// find this endpoint, and Namespace puts the contract's messages in the directory namespace
    /// that Ns holds.
    /// </summary>
    [ServiceContract(Namespace = UserGroupSoapClient.Ns, ConfigurationName = "UserGroupSoap")]
    public interface UserGroupSoap
    {
        /// <summary>
        /// AsyncPattern = true pairs this Begin method with the End method below to form a single
        /// operation named GetUserCollectionFromSite. Action is the SOAP action the request
        /// carries, and ReplyAction "*" accepts a reply whatever its action.
        /// </summary>
        [OperationContract(AsyncPattern = true, Action = UserGroupSoapClient.Ns + "GetUserCollectionFromSite", ReplyAction = "*")]
        IAsyncResult BeginGetUserCollectionFromSite(GetUserCollectionFromSiteRequest request, AsyncCallback callback, object asyncState);
        /// <summary>
        /// Must be given the IAsyncResult that the matching Begin call returned. It returns the
        /// response message or throws the fault that the call raised.
        /// </summary>
        GetUserCollectionFromSiteResponse EndGetUserCollectionFromSite(IAsyncResult result);

        [OperationContract(AsyncPattern = true, Action = UserGroupSoapClient.Ns + "GetUserCollectionFromGroup", ReplyAction = "*")]
        IAsyncResult BeginGetUserCollectionFromGroup(GetUserCollectionFromGroupRequest request, AsyncCallback callback, object asyncState);
        GetUserCollectionFromGroupResponse EndGetUserCollectionFromGroup(IAsyncResult result);
    }

    public partial class UserGroupSoapClient
    {
        /// <summary>
        /// The trailing slash lets an operation name be appended directly to form an action, e.g.
        /// Ns + "GetUserCollectionFromGroup".
        /// </summary>
        internal const string Ns = "http://schemas.microsoft.com/sharepoint/soap/directory/";

        /// <summary>
        /// The caller supplies the binding and endpoint address, which are handed straight to the
        /// base constructor.
        /// </summary>
        public UserGroupSoapClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        /// <summary>
        /// Raised once per GetUserCollectionFromSiteAsync call, with either the result or the
        /// error. If no handler is attached, the outcome is dropped.
        /// </summary>
        public event EventHandler<GetUserCollectionFromSiteCompletedEventArgs> GetUserCollectionFromSiteCompleted;
        public event EventHandler<GetUserCollectionFromGroupCompletedEventArgs> GetUserCollectionFromGroupCompleted;

        public void GetUserCollectionFromSiteAsync()
        {
            // InvokeAsync takes a begin delegate, the input values (null here because the
            // operation has no parameters), an end delegate that packs the result XElement into
            // results[0], a completion delegate that receives InvokeAsyncCompletedEventArgs as its
            // state, and a null user state.
            InvokeAsync((values, callback, state) => ((UserGroupSoap)this).BeginGetUserCollectionFromSite(new GetUserCollectionFromSiteRequest(new GetUserCollectionFromSiteRequestBody()), callback, state),
                null, result => new object[] { ((UserGroupSoap)this).EndGetUserCollectionFromSite(result).Body.GetUserCollectionFromSiteResult },
                state => { var e = (InvokeAsyncCompletedEventArgs)state; GetUserCollectionFromSiteCompleted?.Invoke(this, new GetUserCollectionFromSiteCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState)); }, null);
        }

        public void GetUserCollectionFromGroupAsync(string groupName)
        {
            // groupName is boxed into values[0] and cast back to a string in the begin delegate. A
            // null name is therefore sent as null rather than rejected.
            InvokeAsync((values, callback, state) => ((UserGroupSoap)this).BeginGetUserCollectionFromGroup(new GetUserCollectionFromGroupRequest(new GetUserCollectionFromGroupRequestBody((string)values[0])), callback, state),
                new object[] { groupName }, result => new object[] { ((UserGroupSoap)this).EndGetUserCollectionFromGroup(result).Body.GetUserCollectionFromGroupResult },
                state => { var e = (InvokeAsyncCompletedEventArgs)state; GetUserCollectionFromGroupCompleted?.Invoke(this, new GetUserCollectionFromGroupCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState)); }, null);
        }

        /// <summary>
        /// These explicit interface implementations only forward to Channel. That is why the Async
        /// methods above cast this to UserGroupSoap to reach them.
        /// </summary>
        IAsyncResult UserGroupSoap.BeginGetUserCollectionFromSite(GetUserCollectionFromSiteRequest request, AsyncCallback callback, object asyncState) => Channel.BeginGetUserCollectionFromSite(request, callback, asyncState);
        GetUserCollectionFromSiteResponse UserGroupSoap.EndGetUserCollectionFromSite(IAsyncResult result) => Channel.EndGetUserCollectionFromSite(result);
        IAsyncResult UserGroupSoap.BeginGetUserCollectionFromGroup(GetUserCollectionFromGroupRequest request, AsyncCallback callback, object asyncState) => Channel.BeginGetUserCollectionFromGroup(request, callback, asyncState);
        GetUserCollectionFromGroupResponse UserGroupSoap.EndGetUserCollectionFromGroup(IAsyncResult result) => Channel.EndGetUserCollectionFromGroup(result);

        /// <summary>
        /// Calls therefore go through UserGroupSoapChannel, which dispatches on the operation name
        /// strings.
        /// </summary>
        protected override UserGroupSoap CreateChannel() => new UserGroupSoapChannel(this);

        private partial class UserGroupSoapChannel
        {
            public UserGroupSoapChannel(ClientBase<UserGroupSoap> client) : base(client) { }

            /// <summary>
            /// The name passed to BeginInvoke has to match the contract operation name. The
            /// argument array holds just the request message.
            /// </summary>
            public IAsyncResult BeginGetUserCollectionFromSite(GetUserCollectionFromSiteRequest request, AsyncCallback callback, object asyncState) => BeginInvoke("GetUserCollectionFromSite", new object[] { request }, callback, asyncState);
            /// <summary>
            /// The empty array is given because the operation has no out parameters. The returned
            /// object is cast to the response message type.
            /// </summary>
            public GetUserCollectionFromSiteResponse EndGetUserCollectionFromSite(IAsyncResult result) => (GetUserCollectionFromSiteResponse)EndInvoke("GetUserCollectionFromSite", new object[0], result);
            public IAsyncResult BeginGetUserCollectionFromGroup(GetUserCollectionFromGroupRequest request, AsyncCallback callback, object asyncState) => BeginInvoke("GetUserCollectionFromGroup", new object[] { request }, callback, asyncState);
            public GetUserCollectionFromGroupResponse EndGetUserCollectionFromGroup(IAsyncResult result) => (GetUserCollectionFromGroupResponse)EndInvoke("GetUserCollectionFromGroup", new object[0], result);
        }
    }

    public class GetUserCollectionFromSiteCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly object[] results;
        public GetUserCollectionFromSiteCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { this.results = results; }
        /// <summary>
        /// RaiseExceptionIfNecessary throws a TargetInvocationException that wraps Error when the
        /// call failed, or an InvalidOperationException when it was cancelled. Handlers should
        /// check Error before reading Result. On success, results[0] holds the XElement that the
        /// end delegate stored there.
        /// </summary>
        public XElement Result { get { RaiseExceptionIfNecessary(); return (XElement)results[0]; } }
    }

    public class GetUserCollectionFromGroupCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly object[] results;
        public GetUserCollectionFromGroupCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { this.results = results; }
        /// <summary>
        /// Works like the site version: it throws on error or cancellation, and otherwise returns
        /// the XElement taken from the response body's result.
        /// </summary>
        public XElement Result { get { RaiseExceptionIfNecessary(); return (XElement)results[0]; } }
    }

    /// <summary>
    /// With IsWrapped = false, the body member itself is the top body element, named
    /// GetUserCollectionFromGroupResponse in Ns. The result is read as its child.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class GetUserCollectionFromGroupResponse { [MessageBodyMember(Name = "GetUserCollectionFromGroupResponse", Namespace = UserGroupSoapClient.Ns, Order = 0)] public GetUserCollectionFromGroupResponseBody Body; }

    /// <summary>
    /// Because EmitDefaultValue = false, a null result is never written. If the result element is
    /// absent from a reply, the field stays null, so Result can be null on success.
    /// </summary>
    [DataContract(Namespace = UserGroupSoapClient.Ns)]
    public class GetUserCollectionFromGroupResponseBody { [DataMember(EmitDefaultValue = false, Order = 0)] public XElement GetUserCollectionFromGroupResult; }

    // Messages of the role operations UserGroupSoapClient.cs's channel holds (nothing calls them).
    [MessageContract] public class AddRoleDefResponse { }
    [MessageContract] public class UpdateRoleInfoRequest { }
    [MessageContract] public class UpdateRoleInfoResponse { }
    [MessageContract] public class UpdateRoleDefInfoRequest { }
    [MessageContract] public class UpdateRoleDefInfoResponse { }
    [MessageContract] public class RemoveRoleRequest { }
    [MessageContract] public class RemoveRoleResponse { }
    [MessageContract] public class GetUserLoginFromEmailRequest { }
    [MessageContract] public class GetUserLoginFromEmailResponse { }
    [MessageContract] public class GetRolesAndPermissionsForCurrentUserRequest { }
    [MessageContract] public class GetRolesAndPermissionsForCurrentUserResponse { }
    [MessageContract] public class GetRolesAndPermissionsForSiteRequest { }
    [MessageContract] public class GetRolesAndPermissionsForSiteResponse { }
}
