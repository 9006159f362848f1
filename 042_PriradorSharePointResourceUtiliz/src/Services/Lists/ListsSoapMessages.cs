// The message contracts and completed-event arguments of the Lists.asmx client (029's ListsSoap and
// ListsSoapClient, which the Silverlight clients join): defined in no folder, written from that client's
// calls, one request/response pair an operation.
namespace Prirador.SharePoint.FileUploader.Services.Lists
{
    using System;
    using System.ComponentModel;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.Xml.Linq;

    /// <summary>
    /// The namespace of every request and response element below; each body member and data
    /// contract uses it, so the element names match the service's SOAP namespace.
    /// </summary>
    internal static class Ns { public const string Soap = "http://schemas.microsoft.com/sharepoint/soap/"; }

    /// <summary>An operation's completion: its one result, read after the error check.</summary>
    public abstract class CompletedEventArgs<T> : AsyncCompletedEventArgs
    {
        private readonly object[] results;
        /// <summary>
        /// The base class keeps the error, the cancel flag and the user state; the results array is
        /// kept here untouched until Result is read.
        /// </summary>
        protected CompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(error, cancelled, userState) { this.results = results; }
        /// <summary>
        /// RaiseExceptionIfNecessary throws when the call failed or was cancelled, so a value is
        /// returned only after a success. Then results[0] is cast to T, and an object of another
        /// type throws InvalidCastException.
        /// </summary>
        public T Result { get { RaiseExceptionIfNecessary(); return (T)results[0]; } }
    }

    /// <summary>
    /// IsWrapped = false puts the body member straight into the SOAP body with no wrapper. A call
    /// for a list named Tasks sends
    /// &lt;GetList&gt;&lt;listName&gt;Tasks&lt;/listName&gt;&lt;/GetList&gt; in the service
    /// namespace. That element name selects the operation, so it must stay exact.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class GetListRequest { [MessageBodyMember(Name = "GetList", Namespace = Ns.Soap, Order = 0)] public GetListRequestBody Body; }
    /// <summary>
    /// Members are serialised as child elements named after the fields and sorted by Order.
    /// Renaming listName would change the element the service reads, so these field names stay as
    /// they are, even where they break C# naming style.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class GetListRequestBody { [DataMember(Order = 0)] public string listName; }
    /// <summary>
    /// The reply's body element, GetListResponse, is matched by this name and the namespace when
    /// the response is read.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class GetListResponse { [MessageBodyMember(Name = "GetListResponse", Namespace = Ns.Soap, Order = 0)] public GetListResponseBody Body; }
    /// <summary>
    /// The result is kept as a raw XElement, so the list's description arrives as XML for the
    /// caller to read.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class GetListResponseBody { [DataMember(Order = 0)] public XElement GetListResult; }
    /// <summary>
    /// Fixes T as XElement, so Result hands back the XML of GetListResult after the error check;
    /// each completed-event type below does the same for its own result type.
    /// </summary>
    public class GetListCompletedEventArgs : CompletedEventArgs<XElement> { public GetListCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    /// <summary>
    /// Same shape as GetList, with the request element named GetListAndView.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class GetListAndViewRequest { [MessageBodyMember(Name = "GetListAndView", Namespace = Ns.Soap, Order = 0)] public GetListAndViewRequestBody Body; }
    /// <summary>
    /// Two members go on the wire, listName and then viewName, as Order 0 and 1.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class GetListAndViewRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public string viewName; }
    [MessageContract(IsWrapped = false)]
    public class GetListAndViewResponse { [MessageBodyMember(Name = "GetListAndViewResponse", Namespace = Ns.Soap, Order = 0)] public GetListAndViewResponseBody Body; }
    [DataContract(Namespace = Ns.Soap)]
    public class GetListAndViewResponseBody { [DataMember(Order = 0)] public XElement GetListAndViewResult; }
    /// <summary>
    /// Result is the GetListAndViewResult XML, reached through the shared base class.
    /// </summary>
    public class GetListAndViewCompletedEventArgs : CompletedEventArgs<XElement> { public GetListAndViewCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    /// <summary>
    /// Takes only listName, like GetList.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class DeleteListRequest { [MessageBodyMember(Name = "DeleteList", Namespace = Ns.Soap, Order = 0)] public DeleteListRequestBody Body; }
    [DataContract(Namespace = Ns.Soap)]
    public class DeleteListRequestBody { [DataMember(Order = 0)] public string listName; }
    [MessageContract(IsWrapped = false)]
    public class DeleteListResponse { [MessageBodyMember(Name = "DeleteListResponse", Namespace = Ns.Soap, Order = 0)] public DeleteListResponseBody Body; }
    /// <summary>
    /// The response body has no members, so the reply carries no value back.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class DeleteListResponseBody { }
    [MessageContract(IsWrapped = false)]
    public class AddListRequest { [MessageBodyMember(Name = "AddList", Namespace = Ns.Soap, Order = 0)] public AddListRequestBody Body; }
    /// <summary>
    /// The members go as listName, description and templateID; templateID is an int and is written
    /// as a number, the other two as text.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class AddListRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public string description; [DataMember(Order = 2)] public int templateID; }
    [MessageContract(IsWrapped = false)]
    public class AddListResponse { [MessageBodyMember(Name = "AddListResponse", Namespace = Ns.Soap, Order = 0)] public AddListResponseBody Body; }
    /// <summary>
    /// AddListResult comes back as an XElement.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class AddListResponseBody { [DataMember(Order = 0)] public XElement AddListResult; }
    public class AddListCompletedEventArgs : CompletedEventArgs<XElement> { public AddListCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class AddListFromFeatureRequest { [MessageBodyMember(Name = "AddListFromFeature", Namespace = Ns.Soap, Order = 0)] public AddListFromFeatureRequestBody Body; }
    /// <summary>
    /// Like AddList, but featureID sits between description and templateID; the serializer writes
    /// the Guid in its standard hyphenated text form.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class AddListFromFeatureRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public string description; [DataMember(Order = 2)] public System.Guid featureID; [DataMember(Order = 3)] public int templateID; }
    [MessageContract(IsWrapped = false)]
    public class AddListFromFeatureResponse { [MessageBodyMember(Name = "AddListFromFeatureResponse", Namespace = Ns.Soap, Order = 0)] public AddListFromFeatureResponseBody Body; }
    [DataContract(Namespace = Ns.Soap)]
    public class AddListFromFeatureResponseBody { [DataMember(Order = 0)] public XElement AddListFromFeatureResult; }
    public class AddListFromFeatureCompletedEventArgs : CompletedEventArgs<XElement> { public AddListFromFeatureCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class UpdateListRequest { [MessageBodyMember(Name = "UpdateList", Namespace = Ns.Soap, Order = 0)] public UpdateListRequestBody Body; }
    /// <summary>
    /// Four XElement members carry the list properties and the fields to add, change and delete,
    /// each sent as its own XML fragment. listVersion is a string, not a number, and comes last at
    /// Order 5.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class UpdateListRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public XElement listProperties; [DataMember(Order = 2)] public XElement newFields; [DataMember(Order = 3)] public XElement updateFields; [DataMember(Order = 4)] public XElement deleteFields; [DataMember(Order = 5)] public string listVersion; }
    [MessageContract(IsWrapped = false)]
    public class UpdateListResponse { [MessageBodyMember(Name = "UpdateListResponse", Namespace = Ns.Soap, Order = 0)] public UpdateListResponseBody Body; }
    /// <summary>
    /// The outcome comes back as one XElement, read through UpdateListCompletedEventArgs.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class UpdateListResponseBody { [DataMember(Order = 0)] public XElement UpdateListResult; }
    public class UpdateListCompletedEventArgs : CompletedEventArgs<XElement> { public UpdateListCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class GetListCollectionRequest { [MessageBodyMember(Name = "GetListCollection", Namespace = Ns.Soap, Order = 0)] public GetListCollectionRequestBody Body; }
    /// <summary>
    /// An empty body: the GetListCollection element is sent with no children, since the operation
    /// takes no argument.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class GetListCollectionRequestBody { }
    [MessageContract(IsWrapped = false)]
    public class GetListCollectionResponse { [MessageBodyMember(Name = "GetListCollectionResponse", Namespace = Ns.Soap, Order = 0)] public GetListCollectionResponseBody Body; }
    /// <summary>
    /// The collection of lists comes back as one XElement.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class GetListCollectionResponseBody { [DataMember(Order = 0)] public XElement GetListCollectionResult; }
    public class GetListCollectionCompletedEventArgs : CompletedEventArgs<XElement> { public GetListCollectionCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class GetListItemsRequest { [MessageBodyMember(Name = "GetListItems", Namespace = Ns.Soap, Order = 0)] public GetListItemsRequestBody Body; }
    /// <summary>
    /// Seven members in a fixed order. rowLimit is a string, so a limit of 100 is sent as the text
    /// "100". query, viewFields and queryOptions are XML fragments passed on as the caller built
    /// them, and webID comes last.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class GetListItemsRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public string viewName; [DataMember(Order = 2)] public XElement query; [DataMember(Order = 3)] public XElement viewFields; [DataMember(Order = 4)] public string rowLimit; [DataMember(Order = 5)] public XElement queryOptions; [DataMember(Order = 6)] public string webID; }
    [MessageContract(IsWrapped = false)]
    public class GetListItemsResponse { [MessageBodyMember(Name = "GetListItemsResponse", Namespace = Ns.Soap, Order = 0)] public GetListItemsResponseBody Body; }
    /// <summary>
    /// The item rows come back as one XElement for the caller to parse.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class GetListItemsResponseBody { [DataMember(Order = 0)] public XElement GetListItemsResult; }
    public class GetListItemsCompletedEventArgs : CompletedEventArgs<XElement> { public GetListItemsCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class GetListItemChangesRequest { [MessageBodyMember(Name = "GetListItemChanges", Namespace = Ns.Soap, Order = 0)] public GetListItemChangesRequestBody Body; }
    /// <summary>
    /// since is a string, so the caller formats any time value itself. contains is an XML fragment,
    /// and the members go listName, viewFields, since, contains.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class GetListItemChangesRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public XElement viewFields; [DataMember(Order = 2)] public string since; [DataMember(Order = 3)] public XElement contains; }
    [MessageContract(IsWrapped = false)]
    public class GetListItemChangesResponse { [MessageBodyMember(Name = "GetListItemChangesResponse", Namespace = Ns.Soap, Order = 0)] public GetListItemChangesResponseBody Body; }
    [DataContract(Namespace = Ns.Soap)]
    public class GetListItemChangesResponseBody { [DataMember(Order = 0)] public XElement GetListItemChangesResult; }
    public class GetListItemChangesCompletedEventArgs : CompletedEventArgs<XElement> { public GetListItemChangesCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class GetListItemChangesSinceTokenRequest { [MessageBodyMember(Name = "GetListItemChangesSinceToken", Namespace = Ns.Soap, Order = 0)] public GetListItemChangesSinceTokenRequestBody Body; }
    /// <summary>
    /// Eight members: the first six match GetListItems minus webID, then changeToken at Order 6 as
    /// a plain string, then contains at Order 7 as XML.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class GetListItemChangesSinceTokenRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public string viewName; [DataMember(Order = 2)] public XElement query; [DataMember(Order = 3)] public XElement viewFields; [DataMember(Order = 4)] public string rowLimit; [DataMember(Order = 5)] public XElement queryOptions; [DataMember(Order = 6)] public string changeToken; [DataMember(Order = 7)] public XElement contains; }
    [MessageContract(IsWrapped = false)]
    public class GetListItemChangesSinceTokenResponse { [MessageBodyMember(Name = "GetListItemChangesSinceTokenResponse", Namespace = Ns.Soap, Order = 0)] public GetListItemChangesSinceTokenResponseBody Body; }
    /// <summary>
    /// The changes come back as one XElement, read through
    /// GetListItemChangesSinceTokenCompletedEventArgs.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class GetListItemChangesSinceTokenResponseBody { [DataMember(Order = 0)] public XElement GetListItemChangesSinceTokenResult; }
    public class GetListItemChangesSinceTokenCompletedEventArgs : CompletedEventArgs<XElement> { public GetListItemChangesSinceTokenCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class UpdateListItemsRequest { [MessageBodyMember(Name = "UpdateListItems", Namespace = Ns.Soap, Order = 0)] public UpdateListItemsRequestBody Body; }
    /// <summary>
    /// All the changes travel in the single updates fragment, sent after listName.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class UpdateListItemsRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public XElement updates; }
    [MessageContract(IsWrapped = false)]
    public class UpdateListItemsResponse { [MessageBodyMember(Name = "UpdateListItemsResponse", Namespace = Ns.Soap, Order = 0)] public UpdateListItemsResponseBody Body; }
    /// <summary>
    /// The reply to the batch is one XElement.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class UpdateListItemsResponseBody { [DataMember(Order = 0)] public XElement UpdateListItemsResult; }
    public class UpdateListItemsCompletedEventArgs : CompletedEventArgs<XElement> { public UpdateListItemsCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class AddDiscussionBoardItemRequest { [MessageBodyMember(Name = "AddDiscussionBoardItem", Namespace = Ns.Soap, Order = 0)] public AddDiscussionBoardItemRequestBody Body; }
    /// <summary>
    /// message is a byte array, which the serializer writes as base64 text, so the caller passes
    /// raw bytes, not an encoded string.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class AddDiscussionBoardItemRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public byte[] message; }
    [MessageContract(IsWrapped = false)]
    public class AddDiscussionBoardItemResponse { [MessageBodyMember(Name = "AddDiscussionBoardItemResponse", Namespace = Ns.Soap, Order = 0)] public AddDiscussionBoardItemResponseBody Body; }
    [DataContract(Namespace = Ns.Soap)]
    public class AddDiscussionBoardItemResponseBody { [DataMember(Order = 0)] public XElement AddDiscussionBoardItemResult; }
    public class AddDiscussionBoardItemCompletedEventArgs : CompletedEventArgs<XElement> { public AddDiscussionBoardItemCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class GetVersionCollectionRequest { [MessageBodyMember(Name = "GetVersionCollection", Namespace = Ns.Soap, Order = 0)] public GetVersionCollectionRequestBody Body; }
    /// <summary>
    /// The only request whose members carry a str prefix; the element names must be exactly
    /// strlistID, strlistItemID and strFieldName, and all three are sent as strings, ids included.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class GetVersionCollectionRequestBody { [DataMember(Order = 0)] public string strlistID; [DataMember(Order = 1)] public string strlistItemID; [DataMember(Order = 2)] public string strFieldName; }
    [MessageContract(IsWrapped = false)]
    public class GetVersionCollectionResponse { [MessageBodyMember(Name = "GetVersionCollectionResponse", Namespace = Ns.Soap, Order = 0)] public GetVersionCollectionResponseBody Body; }
    [DataContract(Namespace = Ns.Soap)]
    public class GetVersionCollectionResponseBody { [DataMember(Order = 0)] public XElement GetVersionCollectionResult; }
    public class GetVersionCollectionCompletedEventArgs : CompletedEventArgs<XElement> { public GetVersionCollectionCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class AddAttachmentRequest { [MessageBodyMember(Name = "AddAttachment", Namespace = Ns.Soap, Order = 0)] public AddAttachmentRequestBody Body; }
    /// <summary>
    /// listItemID is a string even though it names an item; attachment is a byte array sent as
    /// base64 after fileName.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class AddAttachmentRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public string listItemID; [DataMember(Order = 2)] public string fileName; [DataMember(Order = 3)] public byte[] attachment; }
    [MessageContract(IsWrapped = false)]
    public class AddAttachmentResponse { [MessageBodyMember(Name = "AddAttachmentResponse", Namespace = Ns.Soap, Order = 0)] public AddAttachmentResponseBody Body; }
    /// <summary>
    /// Unlike most replies here the result is a string, not XML, so AddAttachmentCompletedEventArgs
    /// fixes T as string.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class AddAttachmentResponseBody { [DataMember(Order = 0)] public string AddAttachmentResult; }
    public class AddAttachmentCompletedEventArgs : CompletedEventArgs<string> { public AddAttachmentCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class GetAttachmentCollectionRequest { [MessageBodyMember(Name = "GetAttachmentCollection", Namespace = Ns.Soap, Order = 0)] public GetAttachmentCollectionRequestBody Body; }
    /// <summary>
    /// Names the item by listName and listItemID, both strings.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class GetAttachmentCollectionRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public string listItemID; }
    [MessageContract(IsWrapped = false)]
    public class GetAttachmentCollectionResponse { [MessageBodyMember(Name = "GetAttachmentCollectionResponse", Namespace = Ns.Soap, Order = 0)] public GetAttachmentCollectionResponseBody Body; }
    /// <summary>
    /// The attachments come back as one XElement.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class GetAttachmentCollectionResponseBody { [DataMember(Order = 0)] public XElement GetAttachmentCollectionResult; }
    public class GetAttachmentCollectionCompletedEventArgs : CompletedEventArgs<XElement> { public GetAttachmentCollectionCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class DeleteAttachmentRequest { [MessageBodyMember(Name = "DeleteAttachment", Namespace = Ns.Soap, Order = 0)] public DeleteAttachmentRequestBody Body; }
    /// <summary>
    /// url is the third member and a string; the reply body below has no members, so nothing comes
    /// back to read.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class DeleteAttachmentRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public string listItemID; [DataMember(Order = 2)] public string url; }
    [MessageContract(IsWrapped = false)]
    public class DeleteAttachmentResponse { [MessageBodyMember(Name = "DeleteAttachmentResponse", Namespace = Ns.Soap, Order = 0)] public DeleteAttachmentResponseBody Body; }
    [DataContract(Namespace = Ns.Soap)]
    public class DeleteAttachmentResponseBody { }
    [MessageContract(IsWrapped = false)]
    public class CheckOutFileRequest { [MessageBodyMember(Name = "CheckOutFile", Namespace = Ns.Soap, Order = 0)] public CheckOutFileRequestBody Body; }
    /// <summary>
    /// All three members are strings, checkoutToLocal and lastmodified included, so the caller
    /// formats the flag and the time as text.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class CheckOutFileRequestBody { [DataMember(Order = 0)] public string pageUrl; [DataMember(Order = 1)] public string checkoutToLocal; [DataMember(Order = 2)] public string lastmodified; }
    [MessageContract(IsWrapped = false)]
    public class CheckOutFileResponse { [MessageBodyMember(Name = "CheckOutFileResponse", Namespace = Ns.Soap, Order = 0)] public CheckOutFileResponseBody Body; }
    /// <summary>
    /// The reply is a bool, so CheckOutFileCompletedEventArgs fixes T as bool and Result yields it
    /// after the error check.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class CheckOutFileResponseBody { [DataMember(Order = 0)] public bool CheckOutFileResult; }
    public class CheckOutFileCompletedEventArgs : CompletedEventArgs<bool> { public CheckOutFileCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class UndoCheckOutRequest { [MessageBodyMember(Name = "UndoCheckOut", Namespace = Ns.Soap, Order = 0)] public UndoCheckOutRequestBody Body; }
    /// <summary>
    /// Only pageUrl is sent; the bool reply comes back through UndoCheckOutCompletedEventArgs.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class UndoCheckOutRequestBody { [DataMember(Order = 0)] public string pageUrl; }
    [MessageContract(IsWrapped = false)]
    public class UndoCheckOutResponse { [MessageBodyMember(Name = "UndoCheckOutResponse", Namespace = Ns.Soap, Order = 0)] public UndoCheckOutResponseBody Body; }
    [DataContract(Namespace = Ns.Soap)]
    public class UndoCheckOutResponseBody { [DataMember(Order = 0)] public bool UndoCheckOutResult; }
    public class UndoCheckOutCompletedEventArgs : CompletedEventArgs<bool> { public UndoCheckOutCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class CheckInFileRequest { [MessageBodyMember(Name = "CheckInFile", Namespace = Ns.Soap, Order = 0)] public CheckInFileRequestBody Body; }
    /// <summary>
    /// CheckinType starts with a capital letter, unlike the other members; the element name must
    /// keep that spelling exactly, and the check-in type is sent as a string.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class CheckInFileRequestBody { [DataMember(Order = 0)] public string pageUrl; [DataMember(Order = 1)] public string comment; [DataMember(Order = 2)] public string CheckinType; }
    [MessageContract(IsWrapped = false)]
    public class CheckInFileResponse { [MessageBodyMember(Name = "CheckInFileResponse", Namespace = Ns.Soap, Order = 0)] public CheckInFileResponseBody Body; }
    /// <summary>
    /// Another bool reply, read through CheckInFileCompletedEventArgs.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class CheckInFileResponseBody { [DataMember(Order = 0)] public bool CheckInFileResult; }
    public class CheckInFileCompletedEventArgs : CompletedEventArgs<bool> { public CheckInFileCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class GetListContentTypesRequest { [MessageBodyMember(Name = "GetListContentTypes", Namespace = Ns.Soap, Order = 0)] public GetListContentTypesRequestBody Body; }
    /// <summary>
    /// Takes the same two members as GetListContentType below, listName and then contentTypeId;
    /// only the element names of the request and the reply tell the two operations apart.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class GetListContentTypesRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public string contentTypeId; }
    [MessageContract(IsWrapped = false)]
    public class GetListContentTypesResponse { [MessageBodyMember(Name = "GetListContentTypesResponse", Namespace = Ns.Soap, Order = 0)] public GetListContentTypesResponseBody Body; }
    [DataContract(Namespace = Ns.Soap)]
    public class GetListContentTypesResponseBody { [DataMember(Order = 0)] public XElement GetListContentTypesResult; }
    public class GetListContentTypesCompletedEventArgs : CompletedEventArgs<XElement> { public GetListContentTypesCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class GetListContentTypeRequest { [MessageBodyMember(Name = "GetListContentType", Namespace = Ns.Soap, Order = 0)] public GetListContentTypeRequestBody Body; }
    /// <summary>
    /// The singular operation: the members match GetListContentTypes, but the request element is
    /// GetListContentType.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class GetListContentTypeRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public string contentTypeId; }
    [MessageContract(IsWrapped = false)]
    public class GetListContentTypeResponse { [MessageBodyMember(Name = "GetListContentTypeResponse", Namespace = Ns.Soap, Order = 0)] public GetListContentTypeResponseBody Body; }
    /// <summary>
    /// The result element is GetListContentTypeResult, singular, and the reply must match that
    /// name.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class GetListContentTypeResponseBody { [DataMember(Order = 0)] public XElement GetListContentTypeResult; }
    public class GetListContentTypeCompletedEventArgs : CompletedEventArgs<XElement> { public GetListContentTypeCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class CreateContentTypeRequest { [MessageBodyMember(Name = "CreateContentType", Namespace = Ns.Soap, Order = 0)] public CreateContentTypeRequestBody Body; }
    /// <summary>
    /// Six members. fields and contentTypeProperties travel as XML, while addToView is a string, so
    /// a yes or no flag goes as text.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class CreateContentTypeRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public string displayName; [DataMember(Order = 2)] public string parentType; [DataMember(Order = 3)] public XElement fields; [DataMember(Order = 4)] public XElement contentTypeProperties; [DataMember(Order = 5)] public string addToView; }
    [MessageContract(IsWrapped = false)]
    public class CreateContentTypeResponse { [MessageBodyMember(Name = "CreateContentTypeResponse", Namespace = Ns.Soap, Order = 0)] public CreateContentTypeResponseBody Body; }
    /// <summary>
    /// The reply is a string rather than XML, so Result is a string.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class CreateContentTypeResponseBody { [DataMember(Order = 0)] public string CreateContentTypeResult; }
    public class CreateContentTypeCompletedEventArgs : CompletedEventArgs<string> { public CreateContentTypeCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class UpdateContentTypeRequest { [MessageBodyMember(Name = "UpdateContentType", Namespace = Ns.Soap, Order = 0)] public UpdateContentTypeRequestBody Body; }
    /// <summary>
    /// Seven members: listName and contentTypeId name the content type, then come its properties
    /// and the new, changed and deleted fields as XML, with addToView last as a string.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class UpdateContentTypeRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public string contentTypeId; [DataMember(Order = 2)] public XElement contentTypeProperties; [DataMember(Order = 3)] public XElement newFields; [DataMember(Order = 4)] public XElement updateFields; [DataMember(Order = 5)] public XElement deleteFields; [DataMember(Order = 6)] public string addToView; }
    [MessageContract(IsWrapped = false)]
    public class UpdateContentTypeResponse { [MessageBodyMember(Name = "UpdateContentTypeResponse", Namespace = Ns.Soap, Order = 0)] public UpdateContentTypeResponseBody Body; }
    [DataContract(Namespace = Ns.Soap)]
    public class UpdateContentTypeResponseBody { [DataMember(Order = 0)] public XElement UpdateContentTypeResult; }
    public class UpdateContentTypeCompletedEventArgs : CompletedEventArgs<XElement> { public UpdateContentTypeCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class DeleteContentTypeRequest { [MessageBodyMember(Name = "DeleteContentType", Namespace = Ns.Soap, Order = 0)] public DeleteContentTypeRequestBody Body; }
    /// <summary>
    /// Takes the same two members as GetListContentType; unlike DeleteList, its reply carries an
    /// XElement result.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class DeleteContentTypeRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public string contentTypeId; }
    [MessageContract(IsWrapped = false)]
    public class DeleteContentTypeResponse { [MessageBodyMember(Name = "DeleteContentTypeResponse", Namespace = Ns.Soap, Order = 0)] public DeleteContentTypeResponseBody Body; }
    [DataContract(Namespace = Ns.Soap)]
    public class DeleteContentTypeResponseBody { [DataMember(Order = 0)] public XElement DeleteContentTypeResult; }
    public class DeleteContentTypeCompletedEventArgs : CompletedEventArgs<XElement> { public DeleteContentTypeCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class UpdateContentTypeXmlDocumentRequest { [MessageBodyMember(Name = "UpdateContentTypeXmlDocument", Namespace = Ns.Soap, Order = 0)] public UpdateContentTypeXmlDocumentRequestBody Body; }
    /// <summary>
    /// newDocument is the XML document itself, sent as a fragment after listName and contentTypeId.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class UpdateContentTypeXmlDocumentRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public string contentTypeId; [DataMember(Order = 2)] public XElement newDocument; }
    [MessageContract(IsWrapped = false)]
    public class UpdateContentTypeXmlDocumentResponse { [MessageBodyMember(Name = "UpdateContentTypeXmlDocumentResponse", Namespace = Ns.Soap, Order = 0)] public UpdateContentTypeXmlDocumentResponseBody Body; }
    [DataContract(Namespace = Ns.Soap)]
    public class UpdateContentTypeXmlDocumentResponseBody { [DataMember(Order = 0)] public XElement UpdateContentTypeXmlDocumentResult; }
    public class UpdateContentTypeXmlDocumentCompletedEventArgs : CompletedEventArgs<XElement> { public UpdateContentTypeXmlDocumentCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class UpdateContentTypesXmlDocumentRequest { [MessageBodyMember(Name = "UpdateContentTypesXmlDocument", Namespace = Ns.Soap, Order = 0)] public UpdateContentTypesXmlDocumentRequestBody Body; }
    /// <summary>
    /// The plural operation takes no contentTypeId, only listName and newDocument. Its element
    /// names differ from the singular one's by one letter, so a misspelt name calls the other
    /// operation or fails.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class UpdateContentTypesXmlDocumentRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public XElement newDocument; }
    [MessageContract(IsWrapped = false)]
    public class UpdateContentTypesXmlDocumentResponse { [MessageBodyMember(Name = "UpdateContentTypesXmlDocumentResponse", Namespace = Ns.Soap, Order = 0)] public UpdateContentTypesXmlDocumentResponseBody Body; }
    [DataContract(Namespace = Ns.Soap)]
    public class UpdateContentTypesXmlDocumentResponseBody { [DataMember(Order = 0)] public XElement UpdateContentTypesXmlDocumentResult; }
    public class UpdateContentTypesXmlDocumentCompletedEventArgs : CompletedEventArgs<XElement> { public UpdateContentTypesXmlDocumentCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class DeleteContentTypeXmlDocumentRequest { [MessageBodyMember(Name = "DeleteContentTypeXmlDocument", Namespace = Ns.Soap, Order = 0)] public DeleteContentTypeXmlDocumentRequestBody Body; }
    /// <summary>
    /// documentUri is a string and follows listName and contentTypeId.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class DeleteContentTypeXmlDocumentRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public string contentTypeId; [DataMember(Order = 2)] public string documentUri; }
    [MessageContract(IsWrapped = false)]
    public class DeleteContentTypeXmlDocumentResponse { [MessageBodyMember(Name = "DeleteContentTypeXmlDocumentResponse", Namespace = Ns.Soap, Order = 0)] public DeleteContentTypeXmlDocumentResponseBody Body; }
    /// <summary>
    /// The reply is one XElement, read through DeleteContentTypeXmlDocumentCompletedEventArgs.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class DeleteContentTypeXmlDocumentResponseBody { [DataMember(Order = 0)] public XElement DeleteContentTypeXmlDocumentResult; }
    public class DeleteContentTypeXmlDocumentCompletedEventArgs : CompletedEventArgs<XElement> { public DeleteContentTypeXmlDocumentCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
    [MessageContract(IsWrapped = false)]
    public class ApplyContentTypeToListRequest { [MessageBodyMember(Name = "ApplyContentTypeToList", Namespace = Ns.Soap, Order = 0)] public ApplyContentTypeToListRequestBody Body; }
    /// <summary>
    /// The only request that starts with webUrl rather than listName; Order fixes the sequence on
    /// the wire as webUrl, contentTypeId, listName.
    /// </summary>
    [DataContract(Namespace = Ns.Soap)]
    public class ApplyContentTypeToListRequestBody { [DataMember(Order = 0)] public string webUrl; [DataMember(Order = 1)] public string contentTypeId; [DataMember(Order = 2)] public string listName; }
    [MessageContract(IsWrapped = false)]
    public class ApplyContentTypeToListResponse { [MessageBodyMember(Name = "ApplyContentTypeToListResponse", Namespace = Ns.Soap, Order = 0)] public ApplyContentTypeToListResponseBody Body; }
    [DataContract(Namespace = Ns.Soap)]
    public class ApplyContentTypeToListResponseBody { [DataMember(Order = 0)] public XElement ApplyContentTypeToListResult; }
    /// <summary>
    /// As with the other XML results, Result goes through the shared base class and throws first if
    /// the call failed or was cancelled.
    /// </summary>
    public class ApplyContentTypeToListCompletedEventArgs : CompletedEventArgs<XElement> { public ApplyContentTypeToListCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState) : base(results, error, cancelled, userState) { } }
}
