namespace Prirador.SharePoint.MiniCalendar.Services.Lists {
    using Prirador.SharePoint.FileUploader.Services.Lists;
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class ListsSoapClient : System.ServiceModel.ClientBase<ListsSoap>, ListsSoap {
        
        public ListsSoapClient() {
        }
        
        public ListsSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ListsSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ListsSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ListsSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListResponse ListsSoap.GetList(GetListRequest request) {
            return base.Channel.GetList(request);
        }
        
        public System.Xml.Linq.XElement GetList(string listName) {
            GetListRequest inValue = new GetListRequest();
            inValue.Body = new GetListRequestBody();
            inValue.Body.listName = listName;
            GetListResponse retVal = ((ListsSoap)(this)).GetList(inValue);
            return retVal.Body.GetListResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetListResponse> ListsSoap.GetListAsync(GetListRequest request) {
            return base.Channel.GetListAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetListResponse> GetListAsync(string listName) {
            GetListRequest inValue = new GetListRequest();
            inValue.Body = new GetListRequestBody();
            inValue.Body.listName = listName;
            return ((ListsSoap)(this)).GetListAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListAndViewResponse ListsSoap.GetListAndView(GetListAndViewRequest request) {
            return base.Channel.GetListAndView(request);
        }
        
        public System.Xml.Linq.XElement GetListAndView(string listName, string viewName) {
            GetListAndViewRequest inValue = new GetListAndViewRequest();
            inValue.Body = new GetListAndViewRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.viewName = viewName;
            GetListAndViewResponse retVal = ((ListsSoap)(this)).GetListAndView(inValue);
            return retVal.Body.GetListAndViewResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetListAndViewResponse> ListsSoap.GetListAndViewAsync(GetListAndViewRequest request) {
            return base.Channel.GetListAndViewAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetListAndViewResponse> GetListAndViewAsync(string listName, string viewName) {
            GetListAndViewRequest inValue = new GetListAndViewRequest();
            inValue.Body = new GetListAndViewRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.viewName = viewName;
            return ((ListsSoap)(this)).GetListAndViewAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        DeleteListResponse ListsSoap.DeleteList(DeleteListRequest request) {
            return base.Channel.DeleteList(request);
        }
        
        public void DeleteList(string listName) {
            DeleteListRequest inValue = new DeleteListRequest();
            inValue.Body = new DeleteListRequestBody();
            inValue.Body.listName = listName;
            ((ListsSoap)(this)).DeleteList(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<DeleteListResponse> ListsSoap.DeleteListAsync(DeleteListRequest request) {
            return base.Channel.DeleteListAsync(request);
        }
        
        public System.Threading.Tasks.Task<DeleteListResponse> DeleteListAsync(string listName) {
            DeleteListRequest inValue = new DeleteListRequest();
            inValue.Body = new DeleteListRequestBody();
            inValue.Body.listName = listName;
            return ((ListsSoap)(this)).DeleteListAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AddListResponse ListsSoap.AddList(AddListRequest request) {
            return base.Channel.AddList(request);
        }
        
        public System.Xml.Linq.XElement AddList(string listName, string description, int templateID) {
            AddListRequest inValue = new AddListRequest();
            inValue.Body = new AddListRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.description = description;
            inValue.Body.templateID = templateID;
            AddListResponse retVal = ((ListsSoap)(this)).AddList(inValue);
            return retVal.Body.AddListResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AddListResponse> ListsSoap.AddListAsync(AddListRequest request) {
            return base.Channel.AddListAsync(request);
        }
        
        public System.Threading.Tasks.Task<AddListResponse> AddListAsync(string listName, string description, int templateID) {
            AddListRequest inValue = new AddListRequest();
            inValue.Body = new AddListRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.description = description;
            inValue.Body.templateID = templateID;
            return ((ListsSoap)(this)).AddListAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AddListFromFeatureResponse ListsSoap.AddListFromFeature(AddListFromFeatureRequest request) {
            return base.Channel.AddListFromFeature(request);
        }
        
        public System.Xml.Linq.XElement AddListFromFeature(string listName, string description, System.Guid featureID, int templateID) {
            AddListFromFeatureRequest inValue = new AddListFromFeatureRequest();
            inValue.Body = new AddListFromFeatureRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.description = description;
            inValue.Body.featureID = featureID;
            inValue.Body.templateID = templateID;
            AddListFromFeatureResponse retVal = ((ListsSoap)(this)).AddListFromFeature(inValue);
            return retVal.Body.AddListFromFeatureResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AddListFromFeatureResponse> ListsSoap.AddListFromFeatureAsync(AddListFromFeatureRequest request) {
            return base.Channel.AddListFromFeatureAsync(request);
        }
        
        public System.Threading.Tasks.Task<AddListFromFeatureResponse> AddListFromFeatureAsync(string listName, string description, System.Guid featureID, int templateID) {
            AddListFromFeatureRequest inValue = new AddListFromFeatureRequest();
            inValue.Body = new AddListFromFeatureRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.description = description;
            inValue.Body.featureID = featureID;
            inValue.Body.templateID = templateID;
            return ((ListsSoap)(this)).AddListFromFeatureAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateListResponse ListsSoap.UpdateList(UpdateListRequest request) {
            return base.Channel.UpdateList(request);
        }
        
        public System.Xml.Linq.XElement UpdateList(string listName, System.Xml.Linq.XElement listProperties, System.Xml.Linq.XElement newFields, System.Xml.Linq.XElement updateFields, System.Xml.Linq.XElement deleteFields, string listVersion) {
            UpdateListRequest inValue = new UpdateListRequest();
            inValue.Body = new UpdateListRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.listProperties = listProperties;
            inValue.Body.newFields = newFields;
            inValue.Body.updateFields = updateFields;
            inValue.Body.deleteFields = deleteFields;
            inValue.Body.listVersion = listVersion;
            UpdateListResponse retVal = ((ListsSoap)(this)).UpdateList(inValue);
            return retVal.Body.UpdateListResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<UpdateListResponse> ListsSoap.UpdateListAsync(UpdateListRequest request) {
            return base.Channel.UpdateListAsync(request);
        }
        
        public System.Threading.Tasks.Task<UpdateListResponse> UpdateListAsync(string listName, System.Xml.Linq.XElement listProperties, System.Xml.Linq.XElement newFields, System.Xml.Linq.XElement updateFields, System.Xml.Linq.XElement deleteFields, string listVersion) {
            UpdateListRequest inValue = new UpdateListRequest();
            inValue.Body = new UpdateListRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.listProperties = listProperties;
            inValue.Body.newFields = newFields;
            inValue.Body.updateFields = updateFields;
            inValue.Body.deleteFields = deleteFields;
            inValue.Body.listVersion = listVersion;
            return ((ListsSoap)(this)).UpdateListAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListCollectionResponse ListsSoap.GetListCollection(GetListCollectionRequest request) {
            return base.Channel.GetListCollection(request);
        }
        
        public System.Xml.Linq.XElement GetListCollection() {
            GetListCollectionRequest inValue = new GetListCollectionRequest();
            inValue.Body = new GetListCollectionRequestBody();
            GetListCollectionResponse retVal = ((ListsSoap)(this)).GetListCollection(inValue);
            return retVal.Body.GetListCollectionResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetListCollectionResponse> ListsSoap.GetListCollectionAsync(GetListCollectionRequest request) {
            return base.Channel.GetListCollectionAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetListCollectionResponse> GetListCollectionAsync() {
            GetListCollectionRequest inValue = new GetListCollectionRequest();
            inValue.Body = new GetListCollectionRequestBody();
            return ((ListsSoap)(this)).GetListCollectionAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListItemsResponse ListsSoap.GetListItems(GetListItemsRequest request) {
            return base.Channel.GetListItems(request);
        }
        
        public System.Xml.Linq.XElement GetListItems(string listName, string viewName, System.Xml.Linq.XElement query, System.Xml.Linq.XElement viewFields, string rowLimit, System.Xml.Linq.XElement queryOptions, string webID) {
            GetListItemsRequest inValue = new GetListItemsRequest();
            inValue.Body = new GetListItemsRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.viewName = viewName;
            inValue.Body.query = query;
            inValue.Body.viewFields = viewFields;
            inValue.Body.rowLimit = rowLimit;
            inValue.Body.queryOptions = queryOptions;
            inValue.Body.webID = webID;
            GetListItemsResponse retVal = ((ListsSoap)(this)).GetListItems(inValue);
            return retVal.Body.GetListItemsResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetListItemsResponse> ListsSoap.GetListItemsAsync(GetListItemsRequest request) {
            return base.Channel.GetListItemsAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetListItemsResponse> GetListItemsAsync(string listName, string viewName, System.Xml.Linq.XElement query, System.Xml.Linq.XElement viewFields, string rowLimit, System.Xml.Linq.XElement queryOptions, string webID) {
            GetListItemsRequest inValue = new GetListItemsRequest();
            inValue.Body = new GetListItemsRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.viewName = viewName;
            inValue.Body.query = query;
            inValue.Body.viewFields = viewFields;
            inValue.Body.rowLimit = rowLimit;
            inValue.Body.queryOptions = queryOptions;
            inValue.Body.webID = webID;
            return ((ListsSoap)(this)).GetListItemsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListItemChangesResponse ListsSoap.GetListItemChanges(GetListItemChangesRequest request) {
            return base.Channel.GetListItemChanges(request);
        }
        
        public System.Xml.Linq.XElement GetListItemChanges(string listName, System.Xml.Linq.XElement viewFields, string since, System.Xml.Linq.XElement contains) {
            GetListItemChangesRequest inValue = new GetListItemChangesRequest();
            inValue.Body = new GetListItemChangesRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.viewFields = viewFields;
            inValue.Body.since = since;
            inValue.Body.contains = contains;
            GetListItemChangesResponse retVal = ((ListsSoap)(this)).GetListItemChanges(inValue);
            return retVal.Body.GetListItemChangesResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetListItemChangesResponse> ListsSoap.GetListItemChangesAsync(GetListItemChangesRequest request) {
            return base.Channel.GetListItemChangesAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetListItemChangesResponse> GetListItemChangesAsync(string listName, System.Xml.Linq.XElement viewFields, string since, System.Xml.Linq.XElement contains) {
            GetListItemChangesRequest inValue = new GetListItemChangesRequest();
            inValue.Body = new GetListItemChangesRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.viewFields = viewFields;
            inValue.Body.since = since;
            inValue.Body.contains = contains;
            return ((ListsSoap)(this)).GetListItemChangesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListItemChangesWithKnowledgeResponse ListsSoap.GetListItemChangesWithKnowledge(GetListItemChangesWithKnowledgeRequest request) {
            return base.Channel.GetListItemChangesWithKnowledge(request);
        }
        
        public System.Xml.Linq.XElement GetListItemChangesWithKnowledge(string listName, string viewName, System.Xml.Linq.XElement query, System.Xml.Linq.XElement viewFields, string rowLimit, System.Xml.Linq.XElement queryOptions, string syncScope, System.Xml.Linq.XElement knowledge, System.Xml.Linq.XElement contains) {
            GetListItemChangesWithKnowledgeRequest inValue = new GetListItemChangesWithKnowledgeRequest();
            inValue.Body = new GetListItemChangesWithKnowledgeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.viewName = viewName;
            inValue.Body.query = query;
            inValue.Body.viewFields = viewFields;
            inValue.Body.rowLimit = rowLimit;
            inValue.Body.queryOptions = queryOptions;
            inValue.Body.syncScope = syncScope;
            inValue.Body.knowledge = knowledge;
            inValue.Body.contains = contains;
            GetListItemChangesWithKnowledgeResponse retVal = ((ListsSoap)(this)).GetListItemChangesWithKnowledge(inValue);
            return retVal.Body.GetListItemChangesWithKnowledgeResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetListItemChangesWithKnowledgeResponse> ListsSoap.GetListItemChangesWithKnowledgeAsync(GetListItemChangesWithKnowledgeRequest request) {
            return base.Channel.GetListItemChangesWithKnowledgeAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetListItemChangesWithKnowledgeResponse> GetListItemChangesWithKnowledgeAsync(string listName, string viewName, System.Xml.Linq.XElement query, System.Xml.Linq.XElement viewFields, string rowLimit, System.Xml.Linq.XElement queryOptions, string syncScope, System.Xml.Linq.XElement knowledge, System.Xml.Linq.XElement contains) {
            GetListItemChangesWithKnowledgeRequest inValue = new GetListItemChangesWithKnowledgeRequest();
            inValue.Body = new GetListItemChangesWithKnowledgeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.viewName = viewName;
            inValue.Body.query = query;
            inValue.Body.viewFields = viewFields;
            inValue.Body.rowLimit = rowLimit;
            inValue.Body.queryOptions = queryOptions;
            inValue.Body.syncScope = syncScope;
            inValue.Body.knowledge = knowledge;
            inValue.Body.contains = contains;
            return ((ListsSoap)(this)).GetListItemChangesWithKnowledgeAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListItemChangesSinceTokenResponse ListsSoap.GetListItemChangesSinceToken(GetListItemChangesSinceTokenRequest request) {
            return base.Channel.GetListItemChangesSinceToken(request);
        }
        
        public System.Xml.Linq.XElement GetListItemChangesSinceToken(string listName, string viewName, System.Xml.Linq.XElement query, System.Xml.Linq.XElement viewFields, string rowLimit, System.Xml.Linq.XElement queryOptions, string changeToken, System.Xml.Linq.XElement contains) {
            GetListItemChangesSinceTokenRequest inValue = new GetListItemChangesSinceTokenRequest();
            inValue.Body = new GetListItemChangesSinceTokenRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.viewName = viewName;
            inValue.Body.query = query;
            inValue.Body.viewFields = viewFields;
            inValue.Body.rowLimit = rowLimit;
            inValue.Body.queryOptions = queryOptions;
            inValue.Body.changeToken = changeToken;
            inValue.Body.contains = contains;
            GetListItemChangesSinceTokenResponse retVal = ((ListsSoap)(this)).GetListItemChangesSinceToken(inValue);
            return retVal.Body.GetListItemChangesSinceTokenResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetListItemChangesSinceTokenResponse> ListsSoap.GetListItemChangesSinceTokenAsync(GetListItemChangesSinceTokenRequest request) {
            return base.Channel.GetListItemChangesSinceTokenAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetListItemChangesSinceTokenResponse> GetListItemChangesSinceTokenAsync(string listName, string viewName, System.Xml.Linq.XElement query, System.Xml.Linq.XElement viewFields, string rowLimit, System.Xml.Linq.XElement queryOptions, string changeToken, System.Xml.Linq.XElement contains) {
            GetListItemChangesSinceTokenRequest inValue = new GetListItemChangesSinceTokenRequest();
            inValue.Body = new GetListItemChangesSinceTokenRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.viewName = viewName;
            inValue.Body.query = query;
            inValue.Body.viewFields = viewFields;
            inValue.Body.rowLimit = rowLimit;
            inValue.Body.queryOptions = queryOptions;
            inValue.Body.changeToken = changeToken;
            inValue.Body.contains = contains;
            return ((ListsSoap)(this)).GetListItemChangesSinceTokenAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateListItemsResponse ListsSoap.UpdateListItems(UpdateListItemsRequest request) {
            return base.Channel.UpdateListItems(request);
        }
        
        public System.Xml.Linq.XElement UpdateListItems(string listName, System.Xml.Linq.XElement updates) {
            UpdateListItemsRequest inValue = new UpdateListItemsRequest();
            inValue.Body = new UpdateListItemsRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.updates = updates;
            UpdateListItemsResponse retVal = ((ListsSoap)(this)).UpdateListItems(inValue);
            return retVal.Body.UpdateListItemsResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<UpdateListItemsResponse> ListsSoap.UpdateListItemsAsync(UpdateListItemsRequest request) {
            return base.Channel.UpdateListItemsAsync(request);
        }
        
        public System.Threading.Tasks.Task<UpdateListItemsResponse> UpdateListItemsAsync(string listName, System.Xml.Linq.XElement updates) {
            UpdateListItemsRequest inValue = new UpdateListItemsRequest();
            inValue.Body = new UpdateListItemsRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.updates = updates;
            return ((ListsSoap)(this)).UpdateListItemsAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateListItemsWithKnowledgeResponse ListsSoap.UpdateListItemsWithKnowledge(UpdateListItemsWithKnowledgeRequest request) {
            return base.Channel.UpdateListItemsWithKnowledge(request);
        }
        
        public System.Xml.Linq.XElement UpdateListItemsWithKnowledge(string listName, System.Xml.Linq.XElement updates, string syncScope, System.Xml.Linq.XElement knowledge) {
            UpdateListItemsWithKnowledgeRequest inValue = new UpdateListItemsWithKnowledgeRequest();
            inValue.Body = new UpdateListItemsWithKnowledgeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.updates = updates;
            inValue.Body.syncScope = syncScope;
            inValue.Body.knowledge = knowledge;
            UpdateListItemsWithKnowledgeResponse retVal = ((ListsSoap)(this)).UpdateListItemsWithKnowledge(inValue);
            return retVal.Body.UpdateListItemsWithKnowledgeResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<UpdateListItemsWithKnowledgeResponse> ListsSoap.UpdateListItemsWithKnowledgeAsync(UpdateListItemsWithKnowledgeRequest request) {
            return base.Channel.UpdateListItemsWithKnowledgeAsync(request);
        }
        
        public System.Threading.Tasks.Task<UpdateListItemsWithKnowledgeResponse> UpdateListItemsWithKnowledgeAsync(string listName, System.Xml.Linq.XElement updates, string syncScope, System.Xml.Linq.XElement knowledge) {
            UpdateListItemsWithKnowledgeRequest inValue = new UpdateListItemsWithKnowledgeRequest();
            inValue.Body = new UpdateListItemsWithKnowledgeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.updates = updates;
            inValue.Body.syncScope = syncScope;
            inValue.Body.knowledge = knowledge;
            return ((ListsSoap)(this)).UpdateListItemsWithKnowledgeAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AddDiscussionBoardItemResponse ListsSoap.AddDiscussionBoardItem(AddDiscussionBoardItemRequest request) {
            return base.Channel.AddDiscussionBoardItem(request);
        }
        
        public System.Xml.Linq.XElement AddDiscussionBoardItem(string listName, byte[] message) {
            AddDiscussionBoardItemRequest inValue = new AddDiscussionBoardItemRequest();
            inValue.Body = new AddDiscussionBoardItemRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.message = message;
            AddDiscussionBoardItemResponse retVal = ((ListsSoap)(this)).AddDiscussionBoardItem(inValue);
            return retVal.Body.AddDiscussionBoardItemResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AddDiscussionBoardItemResponse> ListsSoap.AddDiscussionBoardItemAsync(AddDiscussionBoardItemRequest request) {
            return base.Channel.AddDiscussionBoardItemAsync(request);
        }
        
        public System.Threading.Tasks.Task<AddDiscussionBoardItemResponse> AddDiscussionBoardItemAsync(string listName, byte[] message) {
            AddDiscussionBoardItemRequest inValue = new AddDiscussionBoardItemRequest();
            inValue.Body = new AddDiscussionBoardItemRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.message = message;
            return ((ListsSoap)(this)).AddDiscussionBoardItemAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AddWikiPageResponse ListsSoap.AddWikiPage(AddWikiPageRequest request) {
            return base.Channel.AddWikiPage(request);
        }
        
        public System.Xml.Linq.XElement AddWikiPage(string strListName, string listRelPageUrl, string wikiContent) {
            AddWikiPageRequest inValue = new AddWikiPageRequest();
            inValue.Body = new AddWikiPageRequestBody();
            inValue.Body.strListName = strListName;
            inValue.Body.listRelPageUrl = listRelPageUrl;
            inValue.Body.wikiContent = wikiContent;
            AddWikiPageResponse retVal = ((ListsSoap)(this)).AddWikiPage(inValue);
            return retVal.Body.AddWikiPageResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AddWikiPageResponse> ListsSoap.AddWikiPageAsync(AddWikiPageRequest request) {
            return base.Channel.AddWikiPageAsync(request);
        }
        
        public System.Threading.Tasks.Task<AddWikiPageResponse> AddWikiPageAsync(string strListName, string listRelPageUrl, string wikiContent) {
            AddWikiPageRequest inValue = new AddWikiPageRequest();
            inValue.Body = new AddWikiPageRequestBody();
            inValue.Body.strListName = strListName;
            inValue.Body.listRelPageUrl = listRelPageUrl;
            inValue.Body.wikiContent = wikiContent;
            return ((ListsSoap)(this)).AddWikiPageAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetVersionCollectionResponse ListsSoap.GetVersionCollection(GetVersionCollectionRequest request) {
            return base.Channel.GetVersionCollection(request);
        }
        
        public System.Xml.Linq.XElement GetVersionCollection(string strlistID, string strlistItemID, string strFieldName) {
            GetVersionCollectionRequest inValue = new GetVersionCollectionRequest();
            inValue.Body = new GetVersionCollectionRequestBody();
            inValue.Body.strlistID = strlistID;
            inValue.Body.strlistItemID = strlistItemID;
            inValue.Body.strFieldName = strFieldName;
            GetVersionCollectionResponse retVal = ((ListsSoap)(this)).GetVersionCollection(inValue);
            return retVal.Body.GetVersionCollectionResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetVersionCollectionResponse> ListsSoap.GetVersionCollectionAsync(GetVersionCollectionRequest request) {
            return base.Channel.GetVersionCollectionAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetVersionCollectionResponse> GetVersionCollectionAsync(string strlistID, string strlistItemID, string strFieldName) {
            GetVersionCollectionRequest inValue = new GetVersionCollectionRequest();
            inValue.Body = new GetVersionCollectionRequestBody();
            inValue.Body.strlistID = strlistID;
            inValue.Body.strlistItemID = strlistItemID;
            inValue.Body.strFieldName = strFieldName;
            return ((ListsSoap)(this)).GetVersionCollectionAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AddAttachmentResponse ListsSoap.AddAttachment(AddAttachmentRequest request) {
            return base.Channel.AddAttachment(request);
        }
        
        public string AddAttachment(string listName, string listItemID, string fileName, byte[] attachment) {
            AddAttachmentRequest inValue = new AddAttachmentRequest();
            inValue.Body = new AddAttachmentRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.listItemID = listItemID;
            inValue.Body.fileName = fileName;
            inValue.Body.attachment = attachment;
            AddAttachmentResponse retVal = ((ListsSoap)(this)).AddAttachment(inValue);
            return retVal.Body.AddAttachmentResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<AddAttachmentResponse> ListsSoap.AddAttachmentAsync(AddAttachmentRequest request) {
            return base.Channel.AddAttachmentAsync(request);
        }
        
        public System.Threading.Tasks.Task<AddAttachmentResponse> AddAttachmentAsync(string listName, string listItemID, string fileName, byte[] attachment) {
            AddAttachmentRequest inValue = new AddAttachmentRequest();
            inValue.Body = new AddAttachmentRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.listItemID = listItemID;
            inValue.Body.fileName = fileName;
            inValue.Body.attachment = attachment;
            return ((ListsSoap)(this)).AddAttachmentAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetAttachmentCollectionResponse ListsSoap.GetAttachmentCollection(GetAttachmentCollectionRequest request) {
            return base.Channel.GetAttachmentCollection(request);
        }
        
        public System.Xml.Linq.XElement GetAttachmentCollection(string listName, string listItemID) {
            GetAttachmentCollectionRequest inValue = new GetAttachmentCollectionRequest();
            inValue.Body = new GetAttachmentCollectionRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.listItemID = listItemID;
            GetAttachmentCollectionResponse retVal = ((ListsSoap)(this)).GetAttachmentCollection(inValue);
            return retVal.Body.GetAttachmentCollectionResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetAttachmentCollectionResponse> ListsSoap.GetAttachmentCollectionAsync(GetAttachmentCollectionRequest request) {
            return base.Channel.GetAttachmentCollectionAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetAttachmentCollectionResponse> GetAttachmentCollectionAsync(string listName, string listItemID) {
            GetAttachmentCollectionRequest inValue = new GetAttachmentCollectionRequest();
            inValue.Body = new GetAttachmentCollectionRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.listItemID = listItemID;
            return ((ListsSoap)(this)).GetAttachmentCollectionAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        DeleteAttachmentResponse ListsSoap.DeleteAttachment(DeleteAttachmentRequest request) {
            return base.Channel.DeleteAttachment(request);
        }
        
        public void DeleteAttachment(string listName, string listItemID, string url) {
            DeleteAttachmentRequest inValue = new DeleteAttachmentRequest();
            inValue.Body = new DeleteAttachmentRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.listItemID = listItemID;
            inValue.Body.url = url;
            ((ListsSoap)(this)).DeleteAttachment(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<DeleteAttachmentResponse> ListsSoap.DeleteAttachmentAsync(DeleteAttachmentRequest request) {
            return base.Channel.DeleteAttachmentAsync(request);
        }
        
        public System.Threading.Tasks.Task<DeleteAttachmentResponse> DeleteAttachmentAsync(string listName, string listItemID, string url) {
            DeleteAttachmentRequest inValue = new DeleteAttachmentRequest();
            inValue.Body = new DeleteAttachmentRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.listItemID = listItemID;
            inValue.Body.url = url;
            return ((ListsSoap)(this)).DeleteAttachmentAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        CheckOutFileResponse ListsSoap.CheckOutFile(CheckOutFileRequest request) {
            return base.Channel.CheckOutFile(request);
        }
        
        public bool CheckOutFile(string pageUrl, string checkoutToLocal, string lastmodified) {
            CheckOutFileRequest inValue = new CheckOutFileRequest();
            inValue.Body = new CheckOutFileRequestBody();
            inValue.Body.pageUrl = pageUrl;
            inValue.Body.checkoutToLocal = checkoutToLocal;
            inValue.Body.lastmodified = lastmodified;
            CheckOutFileResponse retVal = ((ListsSoap)(this)).CheckOutFile(inValue);
            return retVal.Body.CheckOutFileResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<CheckOutFileResponse> ListsSoap.CheckOutFileAsync(CheckOutFileRequest request) {
            return base.Channel.CheckOutFileAsync(request);
        }
        
        public System.Threading.Tasks.Task<CheckOutFileResponse> CheckOutFileAsync(string pageUrl, string checkoutToLocal, string lastmodified) {
            CheckOutFileRequest inValue = new CheckOutFileRequest();
            inValue.Body = new CheckOutFileRequestBody();
            inValue.Body.pageUrl = pageUrl;
            inValue.Body.checkoutToLocal = checkoutToLocal;
            inValue.Body.lastmodified = lastmodified;
            return ((ListsSoap)(this)).CheckOutFileAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UndoCheckOutResponse ListsSoap.UndoCheckOut(UndoCheckOutRequest request) {
            return base.Channel.UndoCheckOut(request);
        }
        
        public bool UndoCheckOut(string pageUrl) {
            UndoCheckOutRequest inValue = new UndoCheckOutRequest();
            inValue.Body = new UndoCheckOutRequestBody();
            inValue.Body.pageUrl = pageUrl;
            UndoCheckOutResponse retVal = ((ListsSoap)(this)).UndoCheckOut(inValue);
            return retVal.Body.UndoCheckOutResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<UndoCheckOutResponse> ListsSoap.UndoCheckOutAsync(UndoCheckOutRequest request) {
            return base.Channel.UndoCheckOutAsync(request);
        }
        
        public System.Threading.Tasks.Task<UndoCheckOutResponse> UndoCheckOutAsync(string pageUrl) {
            UndoCheckOutRequest inValue = new UndoCheckOutRequest();
            inValue.Body = new UndoCheckOutRequestBody();
            inValue.Body.pageUrl = pageUrl;
            return ((ListsSoap)(this)).UndoCheckOutAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        CheckInFileResponse ListsSoap.CheckInFile(CheckInFileRequest request) {
            return base.Channel.CheckInFile(request);
        }
        
        public bool CheckInFile(string pageUrl, string comment, string CheckinType) {
            CheckInFileRequest inValue = new CheckInFileRequest();
            inValue.Body = new CheckInFileRequestBody();
            inValue.Body.pageUrl = pageUrl;
            inValue.Body.comment = comment;
            inValue.Body.CheckinType = CheckinType;
            CheckInFileResponse retVal = ((ListsSoap)(this)).CheckInFile(inValue);
            return retVal.Body.CheckInFileResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<CheckInFileResponse> ListsSoap.CheckInFileAsync(CheckInFileRequest request) {
            return base.Channel.CheckInFileAsync(request);
        }
        
        public System.Threading.Tasks.Task<CheckInFileResponse> CheckInFileAsync(string pageUrl, string comment, string CheckinType) {
            CheckInFileRequest inValue = new CheckInFileRequest();
            inValue.Body = new CheckInFileRequestBody();
            inValue.Body.pageUrl = pageUrl;
            inValue.Body.comment = comment;
            inValue.Body.CheckinType = CheckinType;
            return ((ListsSoap)(this)).CheckInFileAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListContentTypesResponse ListsSoap.GetListContentTypes(GetListContentTypesRequest request) {
            return base.Channel.GetListContentTypes(request);
        }
        
        public System.Xml.Linq.XElement GetListContentTypes(string listName, string contentTypeId) {
            GetListContentTypesRequest inValue = new GetListContentTypesRequest();
            inValue.Body = new GetListContentTypesRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            GetListContentTypesResponse retVal = ((ListsSoap)(this)).GetListContentTypes(inValue);
            return retVal.Body.GetListContentTypesResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetListContentTypesResponse> ListsSoap.GetListContentTypesAsync(GetListContentTypesRequest request) {
            return base.Channel.GetListContentTypesAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetListContentTypesResponse> GetListContentTypesAsync(string listName, string contentTypeId) {
            GetListContentTypesRequest inValue = new GetListContentTypesRequest();
            inValue.Body = new GetListContentTypesRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            return ((ListsSoap)(this)).GetListContentTypesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListContentTypesAndPropertiesResponse ListsSoap.GetListContentTypesAndProperties(GetListContentTypesAndPropertiesRequest request) {
            return base.Channel.GetListContentTypesAndProperties(request);
        }
        
        public System.Xml.Linq.XElement GetListContentTypesAndProperties(string listName, string contentTypeId, string propertyPrefix, bool includeWebProperties) {
            GetListContentTypesAndPropertiesRequest inValue = new GetListContentTypesAndPropertiesRequest();
            inValue.Body = new GetListContentTypesAndPropertiesRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.propertyPrefix = propertyPrefix;
            inValue.Body.includeWebProperties = includeWebProperties;
            GetListContentTypesAndPropertiesResponse retVal = ((ListsSoap)(this)).GetListContentTypesAndProperties(inValue);
            return retVal.Body.GetListContentTypesAndPropertiesResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetListContentTypesAndPropertiesResponse> ListsSoap.GetListContentTypesAndPropertiesAsync(GetListContentTypesAndPropertiesRequest request) {
            return base.Channel.GetListContentTypesAndPropertiesAsync(request);
        }

        public System.Threading.Tasks.Task<GetListContentTypesAndPropertiesResponse> GetListContentTypesAndPropertiesAsync(string listName, string contentTypeId, string propertyPrefix, bool includeWebProperties) {
            GetListContentTypesAndPropertiesRequest inValue = new GetListContentTypesAndPropertiesRequest();
            inValue.Body = new GetListContentTypesAndPropertiesRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.propertyPrefix = propertyPrefix;
            inValue.Body.includeWebProperties = includeWebProperties;
            return ((ListsSoap)(this)).GetListContentTypesAndPropertiesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListContentTypeResponse ListsSoap.GetListContentType(GetListContentTypeRequest request) {
            return base.Channel.GetListContentType(request);
        }
        
        public System.Xml.Linq.XElement GetListContentType(string listName, string contentTypeId) {
            GetListContentTypeRequest inValue = new GetListContentTypeRequest();
            inValue.Body = new GetListContentTypeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            GetListContentTypeResponse retVal = ((ListsSoap)(this)).GetListContentType(inValue);
            return retVal.Body.GetListContentTypeResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetListContentTypeResponse> ListsSoap.GetListContentTypeAsync(GetListContentTypeRequest request) {
            return base.Channel.GetListContentTypeAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetListContentTypeResponse> GetListContentTypeAsync(string listName, string contentTypeId) {
            GetListContentTypeRequest inValue = new GetListContentTypeRequest();
            inValue.Body = new GetListContentTypeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            return ((ListsSoap)(this)).GetListContentTypeAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        CreateContentTypeResponse ListsSoap.CreateContentType(CreateContentTypeRequest request) {
            return base.Channel.CreateContentType(request);
        }
        
        public string CreateContentType(string listName, string displayName, string parentType, System.Xml.Linq.XElement fields, System.Xml.Linq.XElement contentTypeProperties, string addToView) {
            CreateContentTypeRequest inValue = new CreateContentTypeRequest();
            inValue.Body = new CreateContentTypeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.displayName = displayName;
            inValue.Body.parentType = parentType;
            inValue.Body.fields = fields;
            inValue.Body.contentTypeProperties = contentTypeProperties;
            inValue.Body.addToView = addToView;
            CreateContentTypeResponse retVal = ((ListsSoap)(this)).CreateContentType(inValue);
            return retVal.Body.CreateContentTypeResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<CreateContentTypeResponse> ListsSoap.CreateContentTypeAsync(CreateContentTypeRequest request) {
            return base.Channel.CreateContentTypeAsync(request);
        }
        
        public System.Threading.Tasks.Task<CreateContentTypeResponse> CreateContentTypeAsync(string listName, string displayName, string parentType, System.Xml.Linq.XElement fields, System.Xml.Linq.XElement contentTypeProperties, string addToView) {
            CreateContentTypeRequest inValue = new CreateContentTypeRequest();
            inValue.Body = new CreateContentTypeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.displayName = displayName;
            inValue.Body.parentType = parentType;
            inValue.Body.fields = fields;
            inValue.Body.contentTypeProperties = contentTypeProperties;
            inValue.Body.addToView = addToView;
            return ((ListsSoap)(this)).CreateContentTypeAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateContentTypeResponse ListsSoap.UpdateContentType(UpdateContentTypeRequest request) {
            return base.Channel.UpdateContentType(request);
        }
        
        public System.Xml.Linq.XElement UpdateContentType(string listName, string contentTypeId, System.Xml.Linq.XElement contentTypeProperties, System.Xml.Linq.XElement newFields, System.Xml.Linq.XElement updateFields, System.Xml.Linq.XElement deleteFields, string addToView) {
            UpdateContentTypeRequest inValue = new UpdateContentTypeRequest();
            inValue.Body = new UpdateContentTypeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.contentTypeProperties = contentTypeProperties;
            inValue.Body.newFields = newFields;
            inValue.Body.updateFields = updateFields;
            inValue.Body.deleteFields = deleteFields;
            inValue.Body.addToView = addToView;
            UpdateContentTypeResponse retVal = ((ListsSoap)(this)).UpdateContentType(inValue);
            return retVal.Body.UpdateContentTypeResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<UpdateContentTypeResponse> ListsSoap.UpdateContentTypeAsync(UpdateContentTypeRequest request) {
            return base.Channel.UpdateContentTypeAsync(request);
        }
        
        public System.Threading.Tasks.Task<UpdateContentTypeResponse> UpdateContentTypeAsync(string listName, string contentTypeId, System.Xml.Linq.XElement contentTypeProperties, System.Xml.Linq.XElement newFields, System.Xml.Linq.XElement updateFields, System.Xml.Linq.XElement deleteFields, string addToView) {
            UpdateContentTypeRequest inValue = new UpdateContentTypeRequest();
            inValue.Body = new UpdateContentTypeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.contentTypeProperties = contentTypeProperties;
            inValue.Body.newFields = newFields;
            inValue.Body.updateFields = updateFields;
            inValue.Body.deleteFields = deleteFields;
            inValue.Body.addToView = addToView;
            return ((ListsSoap)(this)).UpdateContentTypeAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        DeleteContentTypeResponse ListsSoap.DeleteContentType(DeleteContentTypeRequest request) {
            return base.Channel.DeleteContentType(request);
        }
        
        public System.Xml.Linq.XElement DeleteContentType(string listName, string contentTypeId) {
            DeleteContentTypeRequest inValue = new DeleteContentTypeRequest();
            inValue.Body = new DeleteContentTypeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            DeleteContentTypeResponse retVal = ((ListsSoap)(this)).DeleteContentType(inValue);
            return retVal.Body.DeleteContentTypeResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<DeleteContentTypeResponse> ListsSoap.DeleteContentTypeAsync(DeleteContentTypeRequest request) {
            return base.Channel.DeleteContentTypeAsync(request);
        }

        public System.Threading.Tasks.Task<DeleteContentTypeResponse> DeleteContentTypeAsync(string listName, string contentTypeId) {
            DeleteContentTypeRequest inValue = new DeleteContentTypeRequest();
            inValue.Body = new DeleteContentTypeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            return ((ListsSoap)(this)).DeleteContentTypeAsync(inValue);
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateContentTypeXmlDocumentResponse ListsSoap.UpdateContentTypeXmlDocument(UpdateContentTypeXmlDocumentRequest request) {
            return base.Channel.UpdateContentTypeXmlDocument(request);
        }
        
        public System.Xml.Linq.XElement UpdateContentTypeXmlDocument(string listName, string contentTypeId, System.Xml.Linq.XElement newDocument) {
            UpdateContentTypeXmlDocumentRequest inValue = new UpdateContentTypeXmlDocumentRequest();
            inValue.Body = new UpdateContentTypeXmlDocumentRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.newDocument = newDocument;
            UpdateContentTypeXmlDocumentResponse retVal = ((ListsSoap)(this)).UpdateContentTypeXmlDocument(inValue);
            return retVal.Body.UpdateContentTypeXmlDocumentResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<UpdateContentTypeXmlDocumentResponse> ListsSoap.UpdateContentTypeXmlDocumentAsync(UpdateContentTypeXmlDocumentRequest request) {
            return base.Channel.UpdateContentTypeXmlDocumentAsync(request);
        }
        
        public System.Threading.Tasks.Task<UpdateContentTypeXmlDocumentResponse> UpdateContentTypeXmlDocumentAsync(string listName, string contentTypeId, System.Xml.Linq.XElement newDocument) {
            UpdateContentTypeXmlDocumentRequest inValue = new UpdateContentTypeXmlDocumentRequest();
            inValue.Body = new UpdateContentTypeXmlDocumentRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.newDocument = newDocument;
            return ((ListsSoap)(this)).UpdateContentTypeXmlDocumentAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateContentTypesXmlDocumentResponse ListsSoap.UpdateContentTypesXmlDocument(UpdateContentTypesXmlDocumentRequest request) {
            return base.Channel.UpdateContentTypesXmlDocument(request);
        }
        
        public System.Xml.Linq.XElement UpdateContentTypesXmlDocument(string listName, System.Xml.Linq.XElement newDocument) {
            UpdateContentTypesXmlDocumentRequest inValue = new UpdateContentTypesXmlDocumentRequest();
            inValue.Body = new UpdateContentTypesXmlDocumentRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.newDocument = newDocument;
            UpdateContentTypesXmlDocumentResponse retVal = ((ListsSoap)(this)).UpdateContentTypesXmlDocument(inValue);
            return retVal.Body.UpdateContentTypesXmlDocumentResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<UpdateContentTypesXmlDocumentResponse> ListsSoap.UpdateContentTypesXmlDocumentAsync(UpdateContentTypesXmlDocumentRequest request) {
            return base.Channel.UpdateContentTypesXmlDocumentAsync(request);
        }
        
        public System.Threading.Tasks.Task<UpdateContentTypesXmlDocumentResponse> UpdateContentTypesXmlDocumentAsync(string listName, System.Xml.Linq.XElement newDocument) {
            UpdateContentTypesXmlDocumentRequest inValue = new UpdateContentTypesXmlDocumentRequest();
            inValue.Body = new UpdateContentTypesXmlDocumentRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.newDocument = newDocument;
            return ((ListsSoap)(this)).UpdateContentTypesXmlDocumentAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        DeleteContentTypeXmlDocumentResponse ListsSoap.DeleteContentTypeXmlDocument(DeleteContentTypeXmlDocumentRequest request) {
            return base.Channel.DeleteContentTypeXmlDocument(request);
        }
        
        public System.Xml.Linq.XElement DeleteContentTypeXmlDocument(string listName, string contentTypeId, string documentUri) {
            DeleteContentTypeXmlDocumentRequest inValue = new DeleteContentTypeXmlDocumentRequest();
            inValue.Body = new DeleteContentTypeXmlDocumentRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.documentUri = documentUri;
            DeleteContentTypeXmlDocumentResponse retVal = ((ListsSoap)(this)).DeleteContentTypeXmlDocument(inValue);
            return retVal.Body.DeleteContentTypeXmlDocumentResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<DeleteContentTypeXmlDocumentResponse> ListsSoap.DeleteContentTypeXmlDocumentAsync(DeleteContentTypeXmlDocumentRequest request) {
            return base.Channel.DeleteContentTypeXmlDocumentAsync(request);
        }
        
        public System.Threading.Tasks.Task<DeleteContentTypeXmlDocumentResponse> DeleteContentTypeXmlDocumentAsync(string listName, string contentTypeId, string documentUri) {
            DeleteContentTypeXmlDocumentRequest inValue = new DeleteContentTypeXmlDocumentRequest();
            inValue.Body = new DeleteContentTypeXmlDocumentRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.documentUri = documentUri;
            return ((ListsSoap)(this)).DeleteContentTypeXmlDocumentAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ApplyContentTypeToListResponse ListsSoap.ApplyContentTypeToList(ApplyContentTypeToListRequest request) {
            return base.Channel.ApplyContentTypeToList(request);
        }
        
        public System.Xml.Linq.XElement ApplyContentTypeToList(string webUrl, string contentTypeId, string listName) {
            ApplyContentTypeToListRequest inValue = new ApplyContentTypeToListRequest();
            inValue.Body = new ApplyContentTypeToListRequestBody();
            inValue.Body.webUrl = webUrl;
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.listName = listName;
            ApplyContentTypeToListResponse retVal = ((ListsSoap)(this)).ApplyContentTypeToList(inValue);
            return retVal.Body.ApplyContentTypeToListResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<ApplyContentTypeToListResponse> ListsSoap.ApplyContentTypeToListAsync(ApplyContentTypeToListRequest request) {
            return base.Channel.ApplyContentTypeToListAsync(request);
        }

        public System.Threading.Tasks.Task<ApplyContentTypeToListResponse> ApplyContentTypeToListAsync(string webUrl, string contentTypeId, string listName) {
            ApplyContentTypeToListRequest inValue = new ApplyContentTypeToListRequest();
            inValue.Body = new ApplyContentTypeToListRequestBody();
            inValue.Body.webUrl = webUrl;
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.listName = listName;
            return ((ListsSoap)(this)).ApplyContentTypeToListAsync(inValue);
        }
    }
}
