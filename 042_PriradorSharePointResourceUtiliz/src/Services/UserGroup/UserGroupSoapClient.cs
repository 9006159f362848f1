/*
 * Maps each UserGroupSoap operation onto the WCF channel's asynchronous Begin/End pattern. A Begin
 * method puts its request into a one-element argument array and calls BeginInvoke with the
 * operation name, returning the IAsyncResult at once. The matching End method hands that result to
 * EndInvoke with an empty argument array and casts the returned object to the operation's response
 * type. Both halves of a pair must use the same operation name string, because the channel looks
 * up the contract operation by that name. Each call started with Begin is finished by calling the
 * matching End with the IAsyncResult it returned.
 */
namespace Prirador.SharePoint.ResourceUtilizationView.Services.UserGroup {
    using System;
    
    
    public partial class UserGroupSoapClient : System.ServiceModel.ClientBase<UserGroupSoap>, UserGroupSoap {
        private partial class UserGroupSoapChannel : System.ServiceModel.ClientBase<UserGroupSoap>.ChannelBase<UserGroupSoap>, UserGroupSoap {
            public AddRoleDefResponse EndAddRoleDef(System.IAsyncResult result) {
                // The array would receive out or ref values; these operations return only a
                // response object, so it is empty.
                object[] _args = new object[0];
                // Service faults and transport errors are thrown here rather than from the Begin
                // call. The cast fails if the reply is not an AddRoleDefResponse.
                AddRoleDefResponse _result = ((AddRoleDefResponse)(base.EndInvoke("AddRoleDef", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// The callback runs when the reply arrives; asyncState comes back unchanged as
            /// AsyncState on the returned IAsyncResult.
            /// </summary>
            public System.IAsyncResult BeginUpdateRoleInfo(UpdateRoleInfoRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                // The request object is the operation's only argument, so it goes in slot 0.
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("UpdateRoleInfo", _args, callback, asyncState);
                return _result;
            }
            
            /// <summary>
            /// Must be given the IAsyncResult returned by BeginUpdateRoleInfo; if the call has not
            /// finished yet, EndInvoke blocks until it does.
            /// </summary>
            public UpdateRoleInfoResponse EndUpdateRoleInfo(System.IAsyncResult result) {
                object[] _args = new object[0];
                UpdateRoleInfoResponse _result = ((UpdateRoleInfoResponse)(base.EndInvoke("UpdateRoleInfo", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// Same pattern as the other Begin methods; only the operation name and the request
            /// type differ.
            /// </summary>
            public System.IAsyncResult BeginUpdateRoleDefInfo(UpdateRoleDefInfoRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("UpdateRoleDefInfo", _args, callback, asyncState);
                return _result;
            }
            
            public UpdateRoleDefInfoResponse EndUpdateRoleDefInfo(System.IAsyncResult result) {
                object[] _args = new object[0];
                UpdateRoleDefInfoResponse _result = ((UpdateRoleDefInfoResponse)(base.EndInvoke("UpdateRoleDefInfo", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// The returned IAsyncResult is the handle that EndRemoveRole later needs.
            /// </summary>
            public System.IAsyncResult BeginRemoveRole(RemoveRoleRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("RemoveRole", _args, callback, asyncState);
                return _result;
            }
            
            /// <summary>
            /// The cast to RemoveRoleResponse relies on the operation name matching the one passed
            /// to BeginInvoke.
            /// </summary>
            public RemoveRoleResponse EndRemoveRole(System.IAsyncResult result) {
                object[] _args = new object[0];
                RemoveRoleResponse _result = ((RemoveRoleResponse)(base.EndInvoke("RemoveRole", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// The whole request object is sent as one argument; its content is not checked before
            /// the call starts.
            /// </summary>
            public System.IAsyncResult BeginGetUserLoginFromEmail(GetUserLoginFromEmailRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetUserLoginFromEmail", _args, callback, asyncState);
                return _result;
            }
            
            public GetUserLoginFromEmailResponse EndGetUserLoginFromEmail(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetUserLoginFromEmailResponse _result = ((GetUserLoginFromEmailResponse)(base.EndInvoke("GetUserLoginFromEmail", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// The asyncState value is not sent to the service; it only travels with the
            /// IAsyncResult.
            /// </summary>
            public System.IAsyncResult BeginGetRolesAndPermissionsForCurrentUser(GetRolesAndPermissionsForCurrentUserRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetRolesAndPermissionsForCurrentUser", _args, callback, asyncState);
                return _result;
            }
            
            /// <summary>
            /// Blocks the calling thread until the reply arrives if the operation is still running.
            /// </summary>
            public GetRolesAndPermissionsForCurrentUserResponse EndGetRolesAndPermissionsForCurrentUser(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetRolesAndPermissionsForCurrentUserResponse _result = ((GetRolesAndPermissionsForCurrentUserResponse)(base.EndInvoke("GetRolesAndPermissionsForCurrentUser", _args, result)));
                return _result;
            }
            
            /// <summary>
            /// Same pattern as the other Begin methods; only the operation name and the request
            /// type differ.
            /// </summary>
            public System.IAsyncResult BeginGetRolesAndPermissionsForSite(GetRolesAndPermissionsForSiteRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetRolesAndPermissionsForSite", _args, callback, asyncState);
                return _result;
            }
            
            /// <summary>
            /// Any fault raised by the service for this operation surfaces as an exception from
            /// this call.
            /// </summary>
            public GetRolesAndPermissionsForSiteResponse EndGetRolesAndPermissionsForSite(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetRolesAndPermissionsForSiteResponse _result = ((GetRolesAndPermissionsForSiteResponse)(base.EndInvoke("GetRolesAndPermissionsForSite", _args, result)));
                return _result;
            }
        }
    }
}
