// The Lists.asmx contract that ListsSoapClient implements (synchronous and Task operations): declared in no
// folder (029's ListsSoap is the Silverlight asynchronous form), written from this client's members. Its
// message types are 029's, as written in 042_PriradorSharePointResourceUtiliz/src/Services/Lists/ListsSoapMessages.cs.
namespace Prirador.SharePoint.MiniCalendar.Services.Lists
{
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.Xml.Linq;
    using Prirador.SharePoint.FileUploader.Services.Lists;

    /// <summary>
    /// ConfigurationName is the key WCF matches against a client endpoint's contract attribute in
    /// configuration, so renaming it breaks endpoint lookup even if the interface keeps its name.
    /// Namespace sets the XML namespace for every operation, and each Action string below starts
    /// with that same prefix.
    /// </summary>
    [ServiceContract(Namespace = "http://schemas.microsoft.com/sharepoint/soap/", ConfigurationName = "Services.Lists.ListsSoap")]
    public interface ListsSoap
    {
        /// <summary>
        /// Each operation is declared twice, once blocking and once as a Task, and both carry the
        /// same Action. WCF treats a method and its Async-suffixed Task twin as one operation, so
        /// the two Actions must stay identical. ReplyAction "*" accepts a reply with any action
        /// instead of checking it against a fixed value.
        /// </summary>
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetList", ReplyAction = "*")]
        GetListResponse GetList(GetListRequest request);
        /// <summary>
        /// The Task form sends the same message as GetList and completes when the reply arrives,
        /// without holding the calling thread. Either form can therefore take the same request
        /// object, and a caller picks one by how it wants to wait.
        /// </summary>
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetList", ReplyAction = "*")]
        System.Threading.Tasks.Task<GetListResponse> GetListAsync(GetListRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetListAndView", ReplyAction = "*")]
        GetListAndViewResponse GetListAndView(GetListAndViewRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetListAndView", ReplyAction = "*")]
        System.Threading.Tasks.Task<GetListAndViewResponse> GetListAndViewAsync(GetListAndViewRequest request);
        /// <summary>
        /// Operations that change the site, such as this one and AddList below, use the same
        /// binding as the reads. None is marked one-way, so each call waits for a response message,
        /// and a SOAP fault from the service reaches the caller as a FaultException.
        /// </summary>
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/DeleteList", ReplyAction = "*")]
        DeleteListResponse DeleteList(DeleteListRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/DeleteList", ReplyAction = "*")]
        System.Threading.Tasks.Task<DeleteListResponse> DeleteListAsync(DeleteListRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/AddList", ReplyAction = "*")]
        AddListResponse AddList(AddListRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/AddList", ReplyAction = "*")]
        System.Threading.Tasks.Task<AddListResponse> AddListAsync(AddListRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/AddListFromFeature", ReplyAction = "*")]
        AddListFromFeatureResponse AddListFromFeature(AddListFromFeatureRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/AddListFromFeature", ReplyAction = "*")]
        System.Threading.Tasks.Task<AddListFromFeatureResponse> AddListFromFeatureAsync(AddListFromFeatureRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/UpdateList", ReplyAction = "*")]
        UpdateListResponse UpdateList(UpdateListRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/UpdateList", ReplyAction = "*")]
        System.Threading.Tasks.Task<UpdateListResponse> UpdateListAsync(UpdateListRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetListCollection", ReplyAction = "*")]
        GetListCollectionResponse GetListCollection(GetListCollectionRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetListCollection", ReplyAction = "*")]
        System.Threading.Tasks.Task<GetListCollectionResponse> GetListCollectionAsync(GetListCollectionRequest request);
        /// <summary>
        /// GetListItems and the change queries after it all return their rows inside one XML result
        /// element rather than as typed objects. Callers walk that XML themselves, as the result
        /// fields in the message classes below show for the operations defined here.
        /// </summary>
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetListItems", ReplyAction = "*")]
        GetListItemsResponse GetListItems(GetListItemsRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetListItems", ReplyAction = "*")]
        System.Threading.Tasks.Task<GetListItemsResponse> GetListItemsAsync(GetListItemsRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetListItemChanges", ReplyAction = "*")]
        GetListItemChangesResponse GetListItemChanges(GetListItemChangesRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetListItemChanges", ReplyAction = "*")]
        System.Threading.Tasks.Task<GetListItemChangesResponse> GetListItemChangesAsync(GetListItemChangesRequest request);
        /// <summary>
        /// This operation's request and response are declared at the end of this file. Its body
        /// takes the usual list, view, query and row-limit arguments, plus a syncScope string and a
        /// knowledge element that marks where change tracking starts.
        /// </summary>
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetListItemChangesWithKnowledge", ReplyAction = "*")]
        GetListItemChangesWithKnowledgeResponse GetListItemChangesWithKnowledge(GetListItemChangesWithKnowledgeRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetListItemChangesWithKnowledge", ReplyAction = "*")]
        System.Threading.Tasks.Task<GetListItemChangesWithKnowledgeResponse> GetListItemChangesWithKnowledgeAsync(GetListItemChangesWithKnowledgeRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetListItemChangesSinceToken", ReplyAction = "*")]
        GetListItemChangesSinceTokenResponse GetListItemChangesSinceToken(GetListItemChangesSinceTokenRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetListItemChangesSinceToken", ReplyAction = "*")]
        System.Threading.Tasks.Task<GetListItemChangesSinceTokenResponse> GetListItemChangesSinceTokenAsync(GetListItemChangesSinceTokenRequest request);
        /// <summary>
        /// UpdateListItems is the plain write path. The variant after it sends the same kind of
        /// update batch but adds syncScope and knowledge, as its body class below shows.
        /// </summary>
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/UpdateListItems", ReplyAction = "*")]
        UpdateListItemsResponse UpdateListItems(UpdateListItemsRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/UpdateListItems", ReplyAction = "*")]
        System.Threading.Tasks.Task<UpdateListItemsResponse> UpdateListItemsAsync(UpdateListItemsRequest request);
        /// <summary>
        /// Its request body holds the list name, the update XML, syncScope and knowledge, in that
        /// order. The reply is a single XElement result.
        /// </summary>
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/UpdateListItemsWithKnowledge", ReplyAction = "*")]
        UpdateListItemsWithKnowledgeResponse UpdateListItemsWithKnowledge(UpdateListItemsWithKnowledgeRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/UpdateListItemsWithKnowledge", ReplyAction = "*")]
        System.Threading.Tasks.Task<UpdateListItemsWithKnowledgeResponse> UpdateListItemsWithKnowledgeAsync(UpdateListItemsWithKnowledgeRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/AddDiscussionBoardItem", ReplyAction = "*")]
        AddDiscussionBoardItemResponse AddDiscussionBoardItem(AddDiscussionBoardItemRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/AddDiscussionBoardItem", ReplyAction = "*")]
        System.Threading.Tasks.Task<AddDiscussionBoardItemResponse> AddDiscussionBoardItemAsync(AddDiscussionBoardItemRequest request);
        /// <summary>
        /// AddWikiPage's request carries only strings: the list name, a page URL relative to the
        /// list, and the page content. Its result comes back as an XElement.
        /// </summary>
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/AddWikiPage", ReplyAction = "*")]
        AddWikiPageResponse AddWikiPage(AddWikiPageRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/AddWikiPage", ReplyAction = "*")]
        System.Threading.Tasks.Task<AddWikiPageResponse> AddWikiPageAsync(AddWikiPageRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetVersionCollection", ReplyAction = "*")]
        GetVersionCollectionResponse GetVersionCollection(GetVersionCollectionRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetVersionCollection", ReplyAction = "*")]
        System.Threading.Tasks.Task<GetVersionCollectionResponse> GetVersionCollectionAsync(GetVersionCollectionRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/AddAttachment", ReplyAction = "*")]
        AddAttachmentResponse AddAttachment(AddAttachmentRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/AddAttachment", ReplyAction = "*")]
        System.Threading.Tasks.Task<AddAttachmentResponse> AddAttachmentAsync(AddAttachmentRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetAttachmentCollection", ReplyAction = "*")]
        GetAttachmentCollectionResponse GetAttachmentCollection(GetAttachmentCollectionRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetAttachmentCollection", ReplyAction = "*")]
        System.Threading.Tasks.Task<GetAttachmentCollectionResponse> GetAttachmentCollectionAsync(GetAttachmentCollectionRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/DeleteAttachment", ReplyAction = "*")]
        DeleteAttachmentResponse DeleteAttachment(DeleteAttachmentRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/DeleteAttachment", ReplyAction = "*")]
        System.Threading.Tasks.Task<DeleteAttachmentResponse> DeleteAttachmentAsync(DeleteAttachmentRequest request);
        /// <summary>
        /// CheckOutFile, UndoCheckOut and CheckInFile each form a blocking/Task pair with one
        /// shared Action, like every other operation here.
        /// </summary>
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/CheckOutFile", ReplyAction = "*")]
        CheckOutFileResponse CheckOutFile(CheckOutFileRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/CheckOutFile", ReplyAction = "*")]
        System.Threading.Tasks.Task<CheckOutFileResponse> CheckOutFileAsync(CheckOutFileRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/UndoCheckOut", ReplyAction = "*")]
        UndoCheckOutResponse UndoCheckOut(UndoCheckOutRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/UndoCheckOut", ReplyAction = "*")]
        System.Threading.Tasks.Task<UndoCheckOutResponse> UndoCheckOutAsync(UndoCheckOutRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/CheckInFile", ReplyAction = "*")]
        CheckInFileResponse CheckInFile(CheckInFileRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/CheckInFile", ReplyAction = "*")]
        System.Threading.Tasks.Task<CheckInFileResponse> CheckInFileAsync(CheckInFileRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetListContentTypes", ReplyAction = "*")]
        GetListContentTypesResponse GetListContentTypes(GetListContentTypesRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetListContentTypes", ReplyAction = "*")]
        System.Threading.Tasks.Task<GetListContentTypesResponse> GetListContentTypesAsync(GetListContentTypesRequest request);
        /// <summary>
        /// This read is declared in this file. Besides a list name and content type id, it takes a
        /// property prefix string and an includeWebProperties flag, and it returns one XElement
        /// result.
        /// </summary>
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetListContentTypesAndProperties", ReplyAction = "*")]
        GetListContentTypesAndPropertiesResponse GetListContentTypesAndProperties(GetListContentTypesAndPropertiesRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetListContentTypesAndProperties", ReplyAction = "*")]
        System.Threading.Tasks.Task<GetListContentTypesAndPropertiesResponse> GetListContentTypesAndPropertiesAsync(GetListContentTypesAndPropertiesRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetListContentType", ReplyAction = "*")]
        GetListContentTypeResponse GetListContentType(GetListContentTypeRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/GetListContentType", ReplyAction = "*")]
        System.Threading.Tasks.Task<GetListContentTypeResponse> GetListContentTypeAsync(GetListContentTypeRequest request);
        /// <summary>
        /// From here to DeleteContentTypeXmlDocument the operations change content types or their
        /// XML documents. They follow the same pairing rule: both forms of each share one Action in
        /// the SharePoint namespace.
        /// </summary>
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/CreateContentType", ReplyAction = "*")]
        CreateContentTypeResponse CreateContentType(CreateContentTypeRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/CreateContentType", ReplyAction = "*")]
        System.Threading.Tasks.Task<CreateContentTypeResponse> CreateContentTypeAsync(CreateContentTypeRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/UpdateContentType", ReplyAction = "*")]
        UpdateContentTypeResponse UpdateContentType(UpdateContentTypeRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/UpdateContentType", ReplyAction = "*")]
        System.Threading.Tasks.Task<UpdateContentTypeResponse> UpdateContentTypeAsync(UpdateContentTypeRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/DeleteContentType", ReplyAction = "*")]
        DeleteContentTypeResponse DeleteContentType(DeleteContentTypeRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/DeleteContentType", ReplyAction = "*")]
        System.Threading.Tasks.Task<DeleteContentTypeResponse> DeleteContentTypeAsync(DeleteContentTypeRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/UpdateContentTypeXmlDocument", ReplyAction = "*")]
        UpdateContentTypeXmlDocumentResponse UpdateContentTypeXmlDocument(UpdateContentTypeXmlDocumentRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/UpdateContentTypeXmlDocument", ReplyAction = "*")]
        System.Threading.Tasks.Task<UpdateContentTypeXmlDocumentResponse> UpdateContentTypeXmlDocumentAsync(UpdateContentTypeXmlDocumentRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/UpdateContentTypesXmlDocument", ReplyAction = "*")]
        UpdateContentTypesXmlDocumentResponse UpdateContentTypesXmlDocument(UpdateContentTypesXmlDocumentRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/UpdateContentTypesXmlDocument", ReplyAction = "*")]
        System.Threading.Tasks.Task<UpdateContentTypesXmlDocumentResponse> UpdateContentTypesXmlDocumentAsync(UpdateContentTypesXmlDocumentRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/DeleteContentTypeXmlDocument", ReplyAction = "*")]
        DeleteContentTypeXmlDocumentResponse DeleteContentTypeXmlDocument(DeleteContentTypeXmlDocumentRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/DeleteContentTypeXmlDocument", ReplyAction = "*")]
        System.Threading.Tasks.Task<DeleteContentTypeXmlDocumentResponse> DeleteContentTypeXmlDocumentAsync(DeleteContentTypeXmlDocumentRequest request);
        /// <summary>
        /// To add an operation, declare both forms with the same Action. If its message types are
        /// new, add a request/response pair built like the message classes below.
        /// </summary>
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/ApplyContentTypeToList", ReplyAction = "*")]
        ApplyContentTypeToListResponse ApplyContentTypeToList(ApplyContentTypeToListRequest request);
        [OperationContract(Action = "http://schemas.microsoft.com/sharepoint/soap/ApplyContentTypeToList", ReplyAction = "*")]
        System.Threading.Tasks.Task<ApplyContentTypeToListResponse> ApplyContentTypeToListAsync(ApplyContentTypeToListRequest request);
    }

    // The four operations 029's client lacks, written as 042's message contracts are.
    [MessageContract(IsWrapped = false)]
    public class GetListItemChangesWithKnowledgeRequest { [MessageBodyMember(Name = "GetListItemChangesWithKnowledge", Namespace = "http://schemas.microsoft.com/sharepoint/soap/", Order = 0)] public GetListItemChangesWithKnowledgeRequestBody Body; }
    /// <summary>
    /// IsWrapped = false on the message class above means WCF writes no wrapper of its own. The
    /// Body member, named GetListItemChangesWithKnowledge in the SharePoint namespace, becomes the
    /// operation element, and this class supplies its children. Order fixes the child sequence at 0
    /// through 8; without it DataContractSerializer would sort the members alphabetically. Field
    /// names are the element names on the wire, so renaming a field changes the message. Because
    /// EmitDefaultValue keeps its default of true, a null rowLimit is still sent, as a nil element.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
    public class GetListItemChangesWithKnowledgeRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public string viewName; [DataMember(Order = 2)] public XElement query; [DataMember(Order = 3)] public XElement viewFields; [DataMember(Order = 4)] public string rowLimit; [DataMember(Order = 5)] public XElement queryOptions; [DataMember(Order = 6)] public string syncScope; [DataMember(Order = 7)] public XElement knowledge; [DataMember(Order = 8)] public XElement contains; }
    /// <summary>
    /// The reply's body element must carry this exact name and namespace for WCF to map it onto
    /// Body.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class GetListItemChangesWithKnowledgeResponse { [MessageBodyMember(Name = "GetListItemChangesWithKnowledgeResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/", Order = 0)] public GetListItemChangesWithKnowledgeResponseBody Body; }
    /// <summary>
    /// The whole service reply arrives in this one XElement. No typed fields are extracted, so a
    /// caller reads rows and any returned knowledge from the XML directly.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
    public class GetListItemChangesWithKnowledgeResponseBody { [DataMember(Order = 0)] public XElement GetListItemChangesWithKnowledgeResult; }
    [MessageContract(IsWrapped = false)]
    public class UpdateListItemsWithKnowledgeRequest { [MessageBodyMember(Name = "UpdateListItemsWithKnowledge", Namespace = "http://schemas.microsoft.com/sharepoint/soap/", Order = 0)] public UpdateListItemsWithKnowledgeRequestBody Body; }
    /// <summary>
    /// The members serialize in the order listName, updates, syncScope, knowledge. Updates and
    /// knowledge are XElement, so each is sent as an XML fragment as given, while syncScope and
    /// listName go as text.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
    public class UpdateListItemsWithKnowledgeRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public XElement updates; [DataMember(Order = 2)] public string syncScope; [DataMember(Order = 3)] public XElement knowledge; }
    /// <summary>
    /// Like the other responses here, this one is unwrapped: its Body member name supplies the
    /// reply element that WCF expects.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class UpdateListItemsWithKnowledgeResponse { [MessageBodyMember(Name = "UpdateListItemsWithKnowledgeResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/", Order = 0)] public UpdateListItemsWithKnowledgeResponseBody Body; }
    /// <summary>
    /// The reply comes back as one XElement. Whether each update in the batch succeeded has to be
    /// read from that XML, not from any typed field.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
    public class UpdateListItemsWithKnowledgeResponseBody { [DataMember(Order = 0)] public XElement UpdateListItemsWithKnowledgeResult; }
    [MessageContract(IsWrapped = false)]
    public class AddWikiPageRequest { [MessageBodyMember(Name = "AddWikiPage", Namespace = "http://schemas.microsoft.com/sharepoint/soap/", Order = 0)] public AddWikiPageRequestBody Body; }
    /// <summary>
    /// The strListName field keeps its prefix because the field name is the element name the
    /// operation expects. All three members are strings, sent in the order list name, page URL,
    /// content.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
    public class AddWikiPageRequestBody { [DataMember(Order = 0)] public string strListName; [DataMember(Order = 1)] public string listRelPageUrl; [DataMember(Order = 2)] public string wikiContent; }
    /// <summary>
    /// The Body member name must match the reply element for WCF to fill Body.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class AddWikiPageResponse { [MessageBodyMember(Name = "AddWikiPageResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/", Order = 0)] public AddWikiPageResponseBody Body; }
    /// <summary>
    /// AddWikiPageResult holds whatever XML the service returns for the new page, unparsed.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
    public class AddWikiPageResponseBody { [DataMember(Order = 0)] public XElement AddWikiPageResult; }
    [MessageContract(IsWrapped = false)]
    public class GetListContentTypesAndPropertiesRequest { [MessageBodyMember(Name = "GetListContentTypesAndProperties", Namespace = "http://schemas.microsoft.com/sharepoint/soap/", Order = 0)] public GetListContentTypesAndPropertiesRequestBody Body; }
    /// <summary>
    /// includeWebProperties is a bool, so it is always serialized, as false when the caller never
    /// sets it. The three strings, by contrast, go out as nil elements when left null. The order is
    /// list name, content type id, property prefix, flag.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
    public class GetListContentTypesAndPropertiesRequestBody { [DataMember(Order = 0)] public string listName; [DataMember(Order = 1)] public string contentTypeId; [DataMember(Order = 2)] public string propertyPrefix; [DataMember(Order = 3)] public bool includeWebProperties; }
    /// <summary>
    /// This response is unwrapped like the rest, so its Body member name must equal the reply
    /// element the service sends.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class GetListContentTypesAndPropertiesResponse { [MessageBodyMember(Name = "GetListContentTypesAndPropertiesResponse", Namespace = "http://schemas.microsoft.com/sharepoint/soap/", Order = 0)] public GetListContentTypesAndPropertiesResponseBody Body; }
    /// <summary>
    /// The content types and their properties come back together in this single XElement, and the
    /// caller parses them from that XML.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
    public class GetListContentTypesAndPropertiesResponseBody { [DataMember(Order = 0)] public XElement GetListContentTypesAndPropertiesResult; }
}
