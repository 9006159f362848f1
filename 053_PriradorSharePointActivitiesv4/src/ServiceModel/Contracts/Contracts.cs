// The six service contracts (defined nowhere; written from the services): one POST JSON operation a method,
// at <Service>.svc/<Method>, the request model as the bare body.
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.EmailProcessing.Request;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.InfoPathProcessing.Request;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Request;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Response;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.OfficeProcessing.Request;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.PermissionsProcessing.Request;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.PermissionsProcessing.Response;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.StringProcessing.Request;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Contracts
{
    /// <summary>
    /// List operations. CopyMoveDocument and CopyMoveFolder take the same CopyMoveRequestModel, so
    /// any change to that model changes the JSON body of both calls.
    /// </summary>
    [ServiceContract]
    public interface IListProcessing
    {
        /// <summary>
        /// The items come back as ListItemsCollectionModel. Because the body style is bare, the
        /// response is that object itself, not wrapped under a "GetListItemsResult" name, and the
        /// parameter name postData never appears on the wire.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetListItems", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        ListItemsCollectionModel GetListItems(ListItemsRequestModel postData);
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "CopyMoveDocument", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void CopyMoveDocument(CopyMoveRequestModel postData);
        /// <summary>
        /// Answers with the created item's ID as a plain JSON number.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "CreateItem", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        int CreateItem(CreateItemRequestModel postData);
        /// <summary>
        /// Operations returning void reply without a body, so a client can judge the outcome only
        /// from the HTTP status.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "UpdateItem", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void UpdateItem(UpdateItemRequestModel postData);
        /// <summary>
        /// One model serves both adding and removing a folder.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "AddOrRemoveFolder", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void AddOrRemoveFolder(AddRemoveFolderReuqestModel postData);
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "CopyMoveFolder", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void CopyMoveFolder(CopyMoveRequestModel postData);
        /// <summary>
        /// Replies with a JSON array of strings.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "CopyMoveAttachment", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        List<string> CopyMoveAttachment(CopyMoveAttachRequestModel postData);
        /// <summary>
        /// Each AttachmentModel becomes an object in a JSON array.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetAttachments", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        List<AttachmentModel> GetAttachments(AttachmentsRequestModel postData);
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "AddAttachments", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void AddAttachments(AddAttachmentsRequestModel postData);
        /// <summary>
        /// Answers with a single int as a plain JSON number; the item copy uses its own
        /// CopyMoveItemRequestModel, not the document and folder model.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "CopyMoveItem", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        int CopyMoveItem(CopyMoveItemRequestModel postData);
    }

    /// <summary>
    /// Permission operations. Adding a user, removing a user and the membership check share one
    /// model. Each scope (site, list, list item) has one model for granting and removing and
    /// another for inheritance changes, so each model must carry every value its operations read.
    /// </summary>
    [ServiceContract]
    public interface IPermissionsProcessing
    {
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "AddUserToSharePointGroup", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void AddUserToSharePointGroup(AddRemoveUserRequestModel postData);
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "RemoveUserFromSharePointGroup", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void RemoveUserFromSharePointGroup(AddRemoveUserRequestModel postData);
        /// <summary>
        /// The only permission operation besides GetSharePointGroupUsers that returns a value: a
        /// plain JSON true or false.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "IsUserMemberOfSharePointGroup", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        bool IsUserMemberOfSharePointGroup(AddRemoveUserRequestModel postData);
        /// <summary>
        /// Takes its own GetGroupUsersRequestModel and returns SPUserInfoResponseModel entries as a
        /// JSON array.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GetSharePointGroupUsers", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        List<SPUserInfoResponseModel> GetSharePointGroupUsers(GetGroupUsersRequestModel postData);
        /// <summary>
        /// Granting and removing on the site use the same AddRemoveSitePermissionsRequestModel;
        /// lists and list items follow the same pattern with their own models.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GrantPermissionsOnSite", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void GrantPermissionsOnSite(AddRemoveSitePermissionsRequestModel postData);
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "RemovePermissionsFromSite", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void RemovePermissionsFromSite(AddRemoveSitePermissionsRequestModel postData);
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GrantPermissionsOnList", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void GrantPermissionsOnList(AddRemoveListPermissionsRequestModel postData);
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "RemovePermissionsFromList", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void RemovePermissionsFromList(AddRemoveListPermissionsRequestModel postData);
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "GrantPermissionsOnListItem", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void GrantPermissionsOnListItem(AddRemoveListItemPermissionsRequestModel postData);
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "RemovePermissionsFromListItem", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void RemovePermissionsFromListItem(AddRemoveListItemPermissionsRequestModel postData);
        /// <summary>
        /// Restoring and stopping inheritance on the site share
        /// RestoreStopSitePermissionsInheritanceRequestModel; the list and list-item pairs below do
        /// the same.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "RestoreInheritingPermissionsForSite", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void RestoreInheritingPermissionsForSite(RestoreStopSitePermissionsInheritanceRequestModel postData);
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "StopInheritingPermissionsForSite", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void StopInheritingPermissionsForSite(RestoreStopSitePermissionsInheritanceRequestModel postData);
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "RestoreInheritingPermissionsForList", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void RestoreInheritingPermissionsForList(RestoreStopListPermissionsInheritanceRequestModel postData);
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "StopInheritingPermissionsForList", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void StopInheritingPermissionsForList(RestoreStopListPermissionsInheritanceRequestModel postData);
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "RestoreInheritingPermissionsForListItem", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void RestoreInheritingPermissionsForListItem(RestoreStopListItemPermissionsInheritanceRequestModel postData);
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "StopInheritingPermissionsForListItem", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void StopInheritingPermissionsForListItem(RestoreStopListItemPermissionsInheritanceRequestModel postData);
        /// <summary>
        /// The RemoveAll operations reuse their scope's inheritance model, not the grant and remove
        /// model.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "RemoveAllPermissionsForSite", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void RemoveAllPermissionsForSite(RestoreStopSitePermissionsInheritanceRequestModel postData);
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "RemoveAllPermissionsForList", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void RemoveAllPermissionsForList(RestoreStopListPermissionsInheritanceRequestModel postData);
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "RemoveAllPermissionsForListItem", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void RemoveAllPermissionsForListItem(RestoreStopListItemPermissionsInheritanceRequestModel postData);
    }

    /// <summary>
    /// Two email operations, each with its own model: one for ordinary attachments and one for
    /// InfoPath attachments. Neither returns a value.
    /// </summary>
    [ServiceContract]
    public interface IEmailProcessing
    {
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SendEmailWithAttachments", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void SendEmailWithAttachments(EmailWithAttachmentsModel postData);
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "SendEmailWithInfoPathAttachments", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void SendEmailWithInfoPathAttachments(EmailWithInfoPathAttachmentsModel postData);
    }

    /// <summary>
    /// Unlike the other five contracts, this interface is internal, so only code in this assembly
    /// can name or implement it.
    /// </summary>
    [ServiceContract]
    internal interface IOfficeProcessing
    {
        /// <summary>
        /// Both Word operations take their own model and return nothing.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "WordTextReplace", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void WordTextReplace(WordTextReplaceModel postData);
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "WordUpdate", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void WordUpdate(WordUpdateModel postData);
    }

    [ServiceContract]
    public interface IInfoPathProcessing
    {
        /// <summary>
        /// The single InfoPath operation takes ConvertInfoPathTaskModel and returns nothing.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "CreateConvertInfoPathTask", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        void CreateConvertInfoPathTask(ConvertInfoPathTaskModel postData);
    }

    [ServiceContract]
    public interface IStringProcessing
    {
        /// <summary>
        /// Returns the resulting pieces as a JSON array of strings.
        /// </summary>
        [OperationContract, WebInvoke(Method = "POST", UriTemplate = "Split", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string[] Split(SplitRequestModel postData);
    }
}
