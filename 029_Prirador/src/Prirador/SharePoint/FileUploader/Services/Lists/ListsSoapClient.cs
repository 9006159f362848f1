namespace Prirador.SharePoint.FileUploader.Services.Lists {
    using System;
    
    
    /// <summary>
    /// Client class to access ListsSoap endpoints.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class ListsSoapClient : System.ServiceModel.ClientBase<ListsSoap>, ListsSoap {
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate GetListOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate GetListEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnGetListCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate GetListAndViewOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate GetListAndViewEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnGetListAndViewCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate DeleteListOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate DeleteListEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnDeleteListCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate AddListOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate AddListEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnAddListCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate AddListFromFeatureOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate AddListFromFeatureEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnAddListFromFeatureCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate UpdateListOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate UpdateListEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnUpdateListCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate GetListCollectionOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate GetListCollectionEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnGetListCollectionCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate GetListItemsOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate GetListItemsEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnGetListItemsCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate GetListItemChangesOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate GetListItemChangesEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnGetListItemChangesCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate GetListItemChangesSinceTokenOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate GetListItemChangesSinceTokenEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnGetListItemChangesSinceTokenCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate UpdateListItemsOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate UpdateListItemsEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnUpdateListItemsCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate AddDiscussionBoardItemOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate AddDiscussionBoardItemEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnAddDiscussionBoardItemCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate GetVersionCollectionOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate GetVersionCollectionEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnGetVersionCollectionCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate AddAttachmentOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate AddAttachmentEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnAddAttachmentCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate GetAttachmentCollectionOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate GetAttachmentCollectionEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnGetAttachmentCollectionCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate DeleteAttachmentOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate DeleteAttachmentEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnDeleteAttachmentCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate CheckOutFileOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate CheckOutFileEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnCheckOutFileCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate UndoCheckOutOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate UndoCheckOutEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnUndoCheckOutCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate CheckInFileOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate CheckInFileEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnCheckInFileCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate GetListContentTypesOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate GetListContentTypesEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnGetListContentTypesCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate GetListContentTypeOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate GetListContentTypeEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnGetListContentTypeCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate CreateContentTypeOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate CreateContentTypeEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnCreateContentTypeCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate UpdateContentTypeOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate UpdateContentTypeEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnUpdateContentTypeCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate DeleteContentTypeOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate DeleteContentTypeEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnDeleteContentTypeCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate UpdateContentTypeXmlDocumentOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate UpdateContentTypeXmlDocumentEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnUpdateContentTypeXmlDocumentCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate UpdateContentTypesXmlDocumentOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate UpdateContentTypesXmlDocumentEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnUpdateContentTypesXmlDocumentCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate DeleteContentTypeXmlDocumentOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate DeleteContentTypeXmlDocumentEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnDeleteContentTypeXmlDocumentCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate ApplyContentTypeToListOperationDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate ApplyContentTypeToListEndOperationDelegate;
        
        private System.Threading.SendOrPostCallback OnApplyContentTypeToListCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate OnBeginOpenDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate OnEndOpenDelegate;
        
        private System.Threading.SendOrPostCallback OnOpenCompletedDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate OnBeginCloseDelegate;
        
        private System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate OnEndCloseDelegate;
        
        private System.Threading.SendOrPostCallback OnCloseCompletedDelegate;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ListsSoapClient"/> class.
        /// </summary>
        public ListsSoapClient() {
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ListsSoapClient"/> class.
        /// </summary>
        public ListsSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ListsSoapClient"/> class.
        /// </summary>
        public ListsSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ListsSoapClient"/> class.
        /// </summary>
        public ListsSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ListsSoapClient"/> class.
        /// </summary>
        public ListsSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }

        public System.Net.CookieContainer CookieContainer {
            get {
                System.ServiceModel.Channels.IHttpCookieContainerManager httpCookieContainerManager = this.InnerChannel.GetProperty<System.ServiceModel.Channels.IHttpCookieContainerManager>();
                if ((httpCookieContainerManager != null)) {
                    return httpCookieContainerManager.CookieContainer;
                }
                else {
                    return null;
                }
            }
            set {
                System.ServiceModel.Channels.IHttpCookieContainerManager httpCookieContainerManager = this.InnerChannel.GetProperty<System.ServiceModel.Channels.IHttpCookieContainerManager>();
                if ((httpCookieContainerManager != null)) {
                    httpCookieContainerManager.CookieContainer = value;
                }
                else {
                    throw new System.InvalidOperationException("Unable to set the CookieContainer. Please make sure the binding contains an HttpCookieContainerBindingElement.");
                }
            }
        }
        
        /// <summary>
        /// Occurs when the GetListAsync operation completes.
        /// </summary>
        public event System.EventHandler<GetListCompletedEventArgs> GetListCompleted;
        
        /// <summary>
        /// Occurs when the GetListAndViewAsync operation completes.
        /// </summary>
        public event System.EventHandler<GetListAndViewCompletedEventArgs> GetListAndViewCompleted;
        
        /// <summary>
        /// Occurs when the DeleteListAsync operation completes.
        /// </summary>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> DeleteListCompleted;
        
        /// <summary>
        /// Occurs when the AddListAsync operation completes.
        /// </summary>
        public event System.EventHandler<AddListCompletedEventArgs> AddListCompleted;
        
        /// <summary>
        /// Occurs when the AddListFromFeatureAsync operation completes.
        /// </summary>
        public event System.EventHandler<AddListFromFeatureCompletedEventArgs> AddListFromFeatureCompleted;
        
        /// <summary>
        /// Occurs when the UpdateListAsync operation completes.
        /// </summary>
        public event System.EventHandler<UpdateListCompletedEventArgs> UpdateListCompleted;
        
        /// <summary>
        /// Occurs when the GetListCollectionAsync operation completes.
        /// </summary>
        public event System.EventHandler<GetListCollectionCompletedEventArgs> GetListCollectionCompleted;
        
        /// <summary>
        /// Occurs when the GetListItemsAsync operation completes.
        /// </summary>
        public event System.EventHandler<GetListItemsCompletedEventArgs> GetListItemsCompleted;
        
        /// <summary>
        /// Occurs when the GetListItemChangesAsync operation completes.
        /// </summary>
        public event System.EventHandler<GetListItemChangesCompletedEventArgs> GetListItemChangesCompleted;
        
        /// <summary>
        /// Occurs when the GetListItemChangesSinceTokenAsync operation completes.
        /// </summary>
        public event System.EventHandler<GetListItemChangesSinceTokenCompletedEventArgs> GetListItemChangesSinceTokenCompleted;
        
        /// <summary>
        /// Occurs when the UpdateListItemsAsync operation completes.
        /// </summary>
        public event System.EventHandler<UpdateListItemsCompletedEventArgs> UpdateListItemsCompleted;
        
        /// <summary>
        /// Occurs when the AddDiscussionBoardItemAsync operation completes.
        /// </summary>
        public event System.EventHandler<AddDiscussionBoardItemCompletedEventArgs> AddDiscussionBoardItemCompleted;
        
        /// <summary>
        /// Occurs when the GetVersionCollectionAsync operation completes.
        /// </summary>
        public event System.EventHandler<GetVersionCollectionCompletedEventArgs> GetVersionCollectionCompleted;
        
        /// <summary>
        /// Occurs when the AddAttachmentAsync operation completes.
        /// </summary>
        public event System.EventHandler<AddAttachmentCompletedEventArgs> AddAttachmentCompleted;
        
        /// <summary>
        /// Occurs when the GetAttachmentCollectionAsync operation completes.
        /// </summary>
        public event System.EventHandler<GetAttachmentCollectionCompletedEventArgs> GetAttachmentCollectionCompleted;
        
        /// <summary>
        /// Occurs when the DeleteAttachmentAsync operation completes.
        /// </summary>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> DeleteAttachmentCompleted;
        
        /// <summary>
        /// Occurs when the CheckOutFileAsync operation completes.
        /// </summary>
        public event System.EventHandler<CheckOutFileCompletedEventArgs> CheckOutFileCompleted;
        
        /// <summary>
        /// Occurs when the UndoCheckOutAsync operation completes.
        /// </summary>
        public event System.EventHandler<UndoCheckOutCompletedEventArgs> UndoCheckOutCompleted;
        
        /// <summary>
        /// Occurs when the CheckInFileAsync operation completes.
        /// </summary>
        public event System.EventHandler<CheckInFileCompletedEventArgs> CheckInFileCompleted;
        
        /// <summary>
        /// Occurs when the GetListContentTypesAsync operation completes.
        /// </summary>
        public event System.EventHandler<GetListContentTypesCompletedEventArgs> GetListContentTypesCompleted;
        
        /// <summary>
        /// Occurs when the GetListContentTypeAsync operation completes.
        /// </summary>
        public event System.EventHandler<GetListContentTypeCompletedEventArgs> GetListContentTypeCompleted;
        
        /// <summary>
        /// Occurs when the CreateContentTypeAsync operation completes.
        /// </summary>
        public event System.EventHandler<CreateContentTypeCompletedEventArgs> CreateContentTypeCompleted;
        
        /// <summary>
        /// Occurs when the UpdateContentTypeAsync operation completes.
        /// </summary>
        public event System.EventHandler<UpdateContentTypeCompletedEventArgs> UpdateContentTypeCompleted;
        
        /// <summary>
        /// Occurs when the DeleteContentTypeAsync operation completes.
        /// </summary>
        public event System.EventHandler<DeleteContentTypeCompletedEventArgs> DeleteContentTypeCompleted;
        
        /// <summary>
        /// Occurs when the UpdateContentTypeXmlDocumentAsync operation completes.
        /// </summary>
        public event System.EventHandler<UpdateContentTypeXmlDocumentCompletedEventArgs> UpdateContentTypeXmlDocumentCompleted;
        
        /// <summary>
        /// Occurs when the UpdateContentTypesXmlDocumentAsync operation completes.
        /// </summary>
        public event System.EventHandler<UpdateContentTypesXmlDocumentCompletedEventArgs> UpdateContentTypesXmlDocumentCompleted;
        
        /// <summary>
        /// Occurs when the DeleteContentTypeXmlDocumentAsync operation completes.
        /// </summary>
        public event System.EventHandler<DeleteContentTypeXmlDocumentCompletedEventArgs> DeleteContentTypeXmlDocumentCompleted;
        
        /// <summary>
        /// Occurs when the ApplyContentTypeToListAsync operation completes.
        /// </summary>
        public event System.EventHandler<ApplyContentTypeToListCompletedEventArgs> ApplyContentTypeToListCompleted;
        
        /// <summary>
        /// Occurs when the OpenAsync operation completes.
        /// </summary>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> OpenCompleted;
        
        /// <summary>
        /// Occurs when the CloseAsync operation completes.
        /// </summary>
        public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> CloseCompleted;
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginGetList(GetListRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetList(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetList(string listName, System.AsyncCallback callback, object asyncState) {
            GetListRequest inValue = new GetListRequest();
            inValue.Body = new GetListRequestBody();
            inValue.Body.listName = listName;
            return ((ListsSoap)(this)).BeginGetList(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListResponse ListsSoap.EndGetList(System.IAsyncResult result) {
            return base.Channel.EndGetList(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetList(System.IAsyncResult result) {
            GetListResponse retVal = ((ListsSoap)(this)).EndGetList(result);
            return retVal.Body.GetListResult;
        }
        
        private System.IAsyncResult OnBeginGetList(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            return this.BeginGetList(listName, callback, asyncState);
        }
        
        private object[] OnEndGetList(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetList(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetListCompleted(object state) {
            if ((this.GetListCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetListCompleted(this, new GetListCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetListAsync(string listName) {
            this.GetListAsync(listName, null);
        }
        
        public void GetListAsync(string listName, object userState) {
            if ((this.GetListOperationDelegate == null)) {
                this.GetListOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginGetList);
            }
            if ((this.GetListEndOperationDelegate == null)) {
                this.GetListEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndGetList);
            }
            if ((this.OnGetListCompletedDelegate == null)) {
                this.OnGetListCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetListCompleted);
            }
            base.InvokeAsync(this.GetListOperationDelegate, new object[] {
                        listName}, this.GetListEndOperationDelegate, this.OnGetListCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginGetListAndView(GetListAndViewRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetListAndView(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetListAndView(string listName, string viewName, System.AsyncCallback callback, object asyncState) {
            GetListAndViewRequest inValue = new GetListAndViewRequest();
            inValue.Body = new GetListAndViewRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.viewName = viewName;
            return ((ListsSoap)(this)).BeginGetListAndView(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListAndViewResponse ListsSoap.EndGetListAndView(System.IAsyncResult result) {
            return base.Channel.EndGetListAndView(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetListAndView(System.IAsyncResult result) {
            GetListAndViewResponse retVal = ((ListsSoap)(this)).EndGetListAndView(result);
            return retVal.Body.GetListAndViewResult;
        }
        
        private System.IAsyncResult OnBeginGetListAndView(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string viewName = ((string)(inValues[1]));
            return this.BeginGetListAndView(listName, viewName, callback, asyncState);
        }
        
        private object[] OnEndGetListAndView(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetListAndView(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetListAndViewCompleted(object state) {
            if ((this.GetListAndViewCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetListAndViewCompleted(this, new GetListAndViewCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetListAndViewAsync(string listName, string viewName) {
            this.GetListAndViewAsync(listName, viewName, null);
        }
        
        public void GetListAndViewAsync(string listName, string viewName, object userState) {
            if ((this.GetListAndViewOperationDelegate == null)) {
                this.GetListAndViewOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginGetListAndView);
            }
            if ((this.GetListAndViewEndOperationDelegate == null)) {
                this.GetListAndViewEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndGetListAndView);
            }
            if ((this.OnGetListAndViewCompletedDelegate == null)) {
                this.OnGetListAndViewCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetListAndViewCompleted);
            }
            base.InvokeAsync(this.GetListAndViewOperationDelegate, new object[] {
                        listName,
                        viewName}, this.GetListAndViewEndOperationDelegate, this.OnGetListAndViewCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginDeleteList(DeleteListRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginDeleteList(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginDeleteList(string listName, System.AsyncCallback callback, object asyncState) {
            DeleteListRequest inValue = new DeleteListRequest();
            inValue.Body = new DeleteListRequestBody();
            inValue.Body.listName = listName;
            return ((ListsSoap)(this)).BeginDeleteList(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        DeleteListResponse ListsSoap.EndDeleteList(System.IAsyncResult result) {
            return base.Channel.EndDeleteList(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void EndDeleteList(System.IAsyncResult result) {
            ((ListsSoap)(this)).EndDeleteList(result);
        }
        
        private System.IAsyncResult OnBeginDeleteList(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            return this.BeginDeleteList(listName, callback, asyncState);
        }
        
        private object[] OnEndDeleteList(System.IAsyncResult result) {
            this.EndDeleteList(result);
            return null;
        }
        
        private void OnDeleteListCompleted(object state) {
            if ((this.DeleteListCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.DeleteListCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void DeleteListAsync(string listName) {
            this.DeleteListAsync(listName, null);
        }
        
        public void DeleteListAsync(string listName, object userState) {
            if ((this.DeleteListOperationDelegate == null)) {
                this.DeleteListOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginDeleteList);
            }
            if ((this.DeleteListEndOperationDelegate == null)) {
                this.DeleteListEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndDeleteList);
            }
            if ((this.OnDeleteListCompletedDelegate == null)) {
                this.OnDeleteListCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnDeleteListCompleted);
            }
            base.InvokeAsync(this.DeleteListOperationDelegate, new object[] {
                        listName}, this.DeleteListEndOperationDelegate, this.OnDeleteListCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginAddList(AddListRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginAddList(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginAddList(string listName, string description, int templateID, System.AsyncCallback callback, object asyncState) {
            AddListRequest inValue = new AddListRequest();
            inValue.Body = new AddListRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.description = description;
            inValue.Body.templateID = templateID;
            return ((ListsSoap)(this)).BeginAddList(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AddListResponse ListsSoap.EndAddList(System.IAsyncResult result) {
            return base.Channel.EndAddList(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndAddList(System.IAsyncResult result) {
            AddListResponse retVal = ((ListsSoap)(this)).EndAddList(result);
            return retVal.Body.AddListResult;
        }
        
        private System.IAsyncResult OnBeginAddList(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string description = ((string)(inValues[1]));
            int templateID = ((int)(inValues[2]));
            return this.BeginAddList(listName, description, templateID, callback, asyncState);
        }
        
        private object[] OnEndAddList(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndAddList(result);
            return new object[] {
                    retVal};
        }
        
        private void OnAddListCompleted(object state) {
            if ((this.AddListCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.AddListCompleted(this, new AddListCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void AddListAsync(string listName, string description, int templateID) {
            this.AddListAsync(listName, description, templateID, null);
        }
        
        public void AddListAsync(string listName, string description, int templateID, object userState) {
            if ((this.AddListOperationDelegate == null)) {
                this.AddListOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginAddList);
            }
            if ((this.AddListEndOperationDelegate == null)) {
                this.AddListEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndAddList);
            }
            if ((this.OnAddListCompletedDelegate == null)) {
                this.OnAddListCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnAddListCompleted);
            }
            base.InvokeAsync(this.AddListOperationDelegate, new object[] {
                        listName,
                        description,
                        templateID}, this.AddListEndOperationDelegate, this.OnAddListCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginAddListFromFeature(AddListFromFeatureRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginAddListFromFeature(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginAddListFromFeature(string listName, string description, System.Guid featureID, int templateID, System.AsyncCallback callback, object asyncState) {
            AddListFromFeatureRequest inValue = new AddListFromFeatureRequest();
            inValue.Body = new AddListFromFeatureRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.description = description;
            inValue.Body.featureID = featureID;
            inValue.Body.templateID = templateID;
            return ((ListsSoap)(this)).BeginAddListFromFeature(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AddListFromFeatureResponse ListsSoap.EndAddListFromFeature(System.IAsyncResult result) {
            return base.Channel.EndAddListFromFeature(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndAddListFromFeature(System.IAsyncResult result) {
            AddListFromFeatureResponse retVal = ((ListsSoap)(this)).EndAddListFromFeature(result);
            return retVal.Body.AddListFromFeatureResult;
        }
        
        private System.IAsyncResult OnBeginAddListFromFeature(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string description = ((string)(inValues[1]));
            System.Guid featureID = ((System.Guid)(inValues[2]));
            int templateID = ((int)(inValues[3]));
            return this.BeginAddListFromFeature(listName, description, featureID, templateID, callback, asyncState);
        }
        
        private object[] OnEndAddListFromFeature(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndAddListFromFeature(result);
            return new object[] {
                    retVal};
        }
        
        private void OnAddListFromFeatureCompleted(object state) {
            if ((this.AddListFromFeatureCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.AddListFromFeatureCompleted(this, new AddListFromFeatureCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void AddListFromFeatureAsync(string listName, string description, System.Guid featureID, int templateID) {
            this.AddListFromFeatureAsync(listName, description, featureID, templateID, null);
        }
        
        public void AddListFromFeatureAsync(string listName, string description, System.Guid featureID, int templateID, object userState) {
            if ((this.AddListFromFeatureOperationDelegate == null)) {
                this.AddListFromFeatureOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginAddListFromFeature);
            }
            if ((this.AddListFromFeatureEndOperationDelegate == null)) {
                this.AddListFromFeatureEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndAddListFromFeature);
            }
            if ((this.OnAddListFromFeatureCompletedDelegate == null)) {
                this.OnAddListFromFeatureCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnAddListFromFeatureCompleted);
            }
            base.InvokeAsync(this.AddListFromFeatureOperationDelegate, new object[] {
                        listName,
                        description,
                        featureID,
                        templateID}, this.AddListFromFeatureEndOperationDelegate, this.OnAddListFromFeatureCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginUpdateList(UpdateListRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginUpdateList(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginUpdateList(string listName, System.Xml.Linq.XElement listProperties, System.Xml.Linq.XElement newFields, System.Xml.Linq.XElement updateFields, System.Xml.Linq.XElement deleteFields, string listVersion, System.AsyncCallback callback, object asyncState) {
            UpdateListRequest inValue = new UpdateListRequest();
            inValue.Body = new UpdateListRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.listProperties = listProperties;
            inValue.Body.newFields = newFields;
            inValue.Body.updateFields = updateFields;
            inValue.Body.deleteFields = deleteFields;
            inValue.Body.listVersion = listVersion;
            return ((ListsSoap)(this)).BeginUpdateList(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateListResponse ListsSoap.EndUpdateList(System.IAsyncResult result) {
            return base.Channel.EndUpdateList(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndUpdateList(System.IAsyncResult result) {
            UpdateListResponse retVal = ((ListsSoap)(this)).EndUpdateList(result);
            return retVal.Body.UpdateListResult;
        }
        
        private System.IAsyncResult OnBeginUpdateList(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            System.Xml.Linq.XElement listProperties = ((System.Xml.Linq.XElement)(inValues[1]));
            System.Xml.Linq.XElement newFields = ((System.Xml.Linq.XElement)(inValues[2]));
            System.Xml.Linq.XElement updateFields = ((System.Xml.Linq.XElement)(inValues[3]));
            System.Xml.Linq.XElement deleteFields = ((System.Xml.Linq.XElement)(inValues[4]));
            string listVersion = ((string)(inValues[5]));
            return this.BeginUpdateList(listName, listProperties, newFields, updateFields, deleteFields, listVersion, callback, asyncState);
        }
        
        private object[] OnEndUpdateList(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndUpdateList(result);
            return new object[] {
                    retVal};
        }
        
        private void OnUpdateListCompleted(object state) {
            if ((this.UpdateListCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.UpdateListCompleted(this, new UpdateListCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void UpdateListAsync(string listName, System.Xml.Linq.XElement listProperties, System.Xml.Linq.XElement newFields, System.Xml.Linq.XElement updateFields, System.Xml.Linq.XElement deleteFields, string listVersion) {
            this.UpdateListAsync(listName, listProperties, newFields, updateFields, deleteFields, listVersion, null);
        }
        
        public void UpdateListAsync(string listName, System.Xml.Linq.XElement listProperties, System.Xml.Linq.XElement newFields, System.Xml.Linq.XElement updateFields, System.Xml.Linq.XElement deleteFields, string listVersion, object userState) {
            if ((this.UpdateListOperationDelegate == null)) {
                this.UpdateListOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginUpdateList);
            }
            if ((this.UpdateListEndOperationDelegate == null)) {
                this.UpdateListEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndUpdateList);
            }
            if ((this.OnUpdateListCompletedDelegate == null)) {
                this.OnUpdateListCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnUpdateListCompleted);
            }
            base.InvokeAsync(this.UpdateListOperationDelegate, new object[] {
                        listName,
                        listProperties,
                        newFields,
                        updateFields,
                        deleteFields,
                        listVersion}, this.UpdateListEndOperationDelegate, this.OnUpdateListCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginGetListCollection(GetListCollectionRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetListCollection(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetListCollection(System.AsyncCallback callback, object asyncState) {
            GetListCollectionRequest inValue = new GetListCollectionRequest();
            inValue.Body = new GetListCollectionRequestBody();
            return ((ListsSoap)(this)).BeginGetListCollection(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListCollectionResponse ListsSoap.EndGetListCollection(System.IAsyncResult result) {
            return base.Channel.EndGetListCollection(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetListCollection(System.IAsyncResult result) {
            GetListCollectionResponse retVal = ((ListsSoap)(this)).EndGetListCollection(result);
            return retVal.Body.GetListCollectionResult;
        }
        
        private System.IAsyncResult OnBeginGetListCollection(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return this.BeginGetListCollection(callback, asyncState);
        }
        
        private object[] OnEndGetListCollection(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetListCollection(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetListCollectionCompleted(object state) {
            if ((this.GetListCollectionCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetListCollectionCompleted(this, new GetListCollectionCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetListCollectionAsync() {
            this.GetListCollectionAsync(null);
        }
        
        public void GetListCollectionAsync(object userState) {
            if ((this.GetListCollectionOperationDelegate == null)) {
                this.GetListCollectionOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginGetListCollection);
            }
            if ((this.GetListCollectionEndOperationDelegate == null)) {
                this.GetListCollectionEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndGetListCollection);
            }
            if ((this.OnGetListCollectionCompletedDelegate == null)) {
                this.OnGetListCollectionCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetListCollectionCompleted);
            }
            base.InvokeAsync(this.GetListCollectionOperationDelegate, null, this.GetListCollectionEndOperationDelegate, this.OnGetListCollectionCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginGetListItems(GetListItemsRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetListItems(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetListItems(string listName, string viewName, System.Xml.Linq.XElement query, System.Xml.Linq.XElement viewFields, string rowLimit, System.Xml.Linq.XElement queryOptions, string webID, System.AsyncCallback callback, object asyncState) {
            GetListItemsRequest inValue = new GetListItemsRequest();
            inValue.Body = new GetListItemsRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.viewName = viewName;
            inValue.Body.query = query;
            inValue.Body.viewFields = viewFields;
            inValue.Body.rowLimit = rowLimit;
            inValue.Body.queryOptions = queryOptions;
            inValue.Body.webID = webID;
            return ((ListsSoap)(this)).BeginGetListItems(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListItemsResponse ListsSoap.EndGetListItems(System.IAsyncResult result) {
            return base.Channel.EndGetListItems(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetListItems(System.IAsyncResult result) {
            GetListItemsResponse retVal = ((ListsSoap)(this)).EndGetListItems(result);
            return retVal.Body.GetListItemsResult;
        }
        
        private System.IAsyncResult OnBeginGetListItems(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string viewName = ((string)(inValues[1]));
            System.Xml.Linq.XElement query = ((System.Xml.Linq.XElement)(inValues[2]));
            System.Xml.Linq.XElement viewFields = ((System.Xml.Linq.XElement)(inValues[3]));
            string rowLimit = ((string)(inValues[4]));
            System.Xml.Linq.XElement queryOptions = ((System.Xml.Linq.XElement)(inValues[5]));
            string webID = ((string)(inValues[6]));
            return this.BeginGetListItems(listName, viewName, query, viewFields, rowLimit, queryOptions, webID, callback, asyncState);
        }
        
        private object[] OnEndGetListItems(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetListItems(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetListItemsCompleted(object state) {
            if ((this.GetListItemsCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetListItemsCompleted(this, new GetListItemsCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetListItemsAsync(string listName, string viewName, System.Xml.Linq.XElement query, System.Xml.Linq.XElement viewFields, string rowLimit, System.Xml.Linq.XElement queryOptions, string webID) {
            this.GetListItemsAsync(listName, viewName, query, viewFields, rowLimit, queryOptions, webID, null);
        }
        
        public void GetListItemsAsync(string listName, string viewName, System.Xml.Linq.XElement query, System.Xml.Linq.XElement viewFields, string rowLimit, System.Xml.Linq.XElement queryOptions, string webID, object userState) {
            if ((this.GetListItemsOperationDelegate == null)) {
                this.GetListItemsOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginGetListItems);
            }
            if ((this.GetListItemsEndOperationDelegate == null)) {
                this.GetListItemsEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndGetListItems);
            }
            if ((this.OnGetListItemsCompletedDelegate == null)) {
                this.OnGetListItemsCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetListItemsCompleted);
            }
            base.InvokeAsync(this.GetListItemsOperationDelegate, new object[] {
                        listName,
                        viewName,
                        query,
                        viewFields,
                        rowLimit,
                        queryOptions,
                        webID}, this.GetListItemsEndOperationDelegate, this.OnGetListItemsCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginGetListItemChanges(GetListItemChangesRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetListItemChanges(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetListItemChanges(string listName, System.Xml.Linq.XElement viewFields, string since, System.Xml.Linq.XElement contains, System.AsyncCallback callback, object asyncState) {
            GetListItemChangesRequest inValue = new GetListItemChangesRequest();
            inValue.Body = new GetListItemChangesRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.viewFields = viewFields;
            inValue.Body.since = since;
            inValue.Body.contains = contains;
            return ((ListsSoap)(this)).BeginGetListItemChanges(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListItemChangesResponse ListsSoap.EndGetListItemChanges(System.IAsyncResult result) {
            return base.Channel.EndGetListItemChanges(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetListItemChanges(System.IAsyncResult result) {
            GetListItemChangesResponse retVal = ((ListsSoap)(this)).EndGetListItemChanges(result);
            return retVal.Body.GetListItemChangesResult;
        }
        
        private System.IAsyncResult OnBeginGetListItemChanges(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            System.Xml.Linq.XElement viewFields = ((System.Xml.Linq.XElement)(inValues[1]));
            string since = ((string)(inValues[2]));
            System.Xml.Linq.XElement contains = ((System.Xml.Linq.XElement)(inValues[3]));
            return this.BeginGetListItemChanges(listName, viewFields, since, contains, callback, asyncState);
        }
        
        private object[] OnEndGetListItemChanges(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetListItemChanges(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetListItemChangesCompleted(object state) {
            if ((this.GetListItemChangesCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetListItemChangesCompleted(this, new GetListItemChangesCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetListItemChangesAsync(string listName, System.Xml.Linq.XElement viewFields, string since, System.Xml.Linq.XElement contains) {
            this.GetListItemChangesAsync(listName, viewFields, since, contains, null);
        }
        
        public void GetListItemChangesAsync(string listName, System.Xml.Linq.XElement viewFields, string since, System.Xml.Linq.XElement contains, object userState) {
            if ((this.GetListItemChangesOperationDelegate == null)) {
                this.GetListItemChangesOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginGetListItemChanges);
            }
            if ((this.GetListItemChangesEndOperationDelegate == null)) {
                this.GetListItemChangesEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndGetListItemChanges);
            }
            if ((this.OnGetListItemChangesCompletedDelegate == null)) {
                this.OnGetListItemChangesCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetListItemChangesCompleted);
            }
            base.InvokeAsync(this.GetListItemChangesOperationDelegate, new object[] {
                        listName,
                        viewFields,
                        since,
                        contains}, this.GetListItemChangesEndOperationDelegate, this.OnGetListItemChangesCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginGetListItemChangesSinceToken(GetListItemChangesSinceTokenRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetListItemChangesSinceToken(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetListItemChangesSinceToken(string listName, string viewName, System.Xml.Linq.XElement query, System.Xml.Linq.XElement viewFields, string rowLimit, System.Xml.Linq.XElement queryOptions, string changeToken, System.Xml.Linq.XElement contains, System.AsyncCallback callback, object asyncState) {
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
            return ((ListsSoap)(this)).BeginGetListItemChangesSinceToken(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListItemChangesSinceTokenResponse ListsSoap.EndGetListItemChangesSinceToken(System.IAsyncResult result) {
            return base.Channel.EndGetListItemChangesSinceToken(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetListItemChangesSinceToken(System.IAsyncResult result) {
            GetListItemChangesSinceTokenResponse retVal = ((ListsSoap)(this)).EndGetListItemChangesSinceToken(result);
            return retVal.Body.GetListItemChangesSinceTokenResult;
        }
        
        private System.IAsyncResult OnBeginGetListItemChangesSinceToken(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string viewName = ((string)(inValues[1]));
            System.Xml.Linq.XElement query = ((System.Xml.Linq.XElement)(inValues[2]));
            System.Xml.Linq.XElement viewFields = ((System.Xml.Linq.XElement)(inValues[3]));
            string rowLimit = ((string)(inValues[4]));
            System.Xml.Linq.XElement queryOptions = ((System.Xml.Linq.XElement)(inValues[5]));
            string changeToken = ((string)(inValues[6]));
            System.Xml.Linq.XElement contains = ((System.Xml.Linq.XElement)(inValues[7]));
            return this.BeginGetListItemChangesSinceToken(listName, viewName, query, viewFields, rowLimit, queryOptions, changeToken, contains, callback, asyncState);
        }
        
        private object[] OnEndGetListItemChangesSinceToken(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetListItemChangesSinceToken(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetListItemChangesSinceTokenCompleted(object state) {
            if ((this.GetListItemChangesSinceTokenCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetListItemChangesSinceTokenCompleted(this, new GetListItemChangesSinceTokenCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetListItemChangesSinceTokenAsync(string listName, string viewName, System.Xml.Linq.XElement query, System.Xml.Linq.XElement viewFields, string rowLimit, System.Xml.Linq.XElement queryOptions, string changeToken, System.Xml.Linq.XElement contains) {
            this.GetListItemChangesSinceTokenAsync(listName, viewName, query, viewFields, rowLimit, queryOptions, changeToken, contains, null);
        }
        
        public void GetListItemChangesSinceTokenAsync(string listName, string viewName, System.Xml.Linq.XElement query, System.Xml.Linq.XElement viewFields, string rowLimit, System.Xml.Linq.XElement queryOptions, string changeToken, System.Xml.Linq.XElement contains, object userState) {
            if ((this.GetListItemChangesSinceTokenOperationDelegate == null)) {
                this.GetListItemChangesSinceTokenOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginGetListItemChangesSinceToken);
            }
            if ((this.GetListItemChangesSinceTokenEndOperationDelegate == null)) {
                this.GetListItemChangesSinceTokenEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndGetListItemChangesSinceToken);
            }
            if ((this.OnGetListItemChangesSinceTokenCompletedDelegate == null)) {
                this.OnGetListItemChangesSinceTokenCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetListItemChangesSinceTokenCompleted);
            }
            base.InvokeAsync(this.GetListItemChangesSinceTokenOperationDelegate, new object[] {
                        listName,
                        viewName,
                        query,
                        viewFields,
                        rowLimit,
                        queryOptions,
                        changeToken,
                        contains}, this.GetListItemChangesSinceTokenEndOperationDelegate, this.OnGetListItemChangesSinceTokenCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginUpdateListItems(UpdateListItemsRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginUpdateListItems(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginUpdateListItems(string listName, System.Xml.Linq.XElement updates, System.AsyncCallback callback, object asyncState) {
            UpdateListItemsRequest inValue = new UpdateListItemsRequest();
            inValue.Body = new UpdateListItemsRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.updates = updates;
            return ((ListsSoap)(this)).BeginUpdateListItems(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateListItemsResponse ListsSoap.EndUpdateListItems(System.IAsyncResult result) {
            return base.Channel.EndUpdateListItems(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndUpdateListItems(System.IAsyncResult result) {
            UpdateListItemsResponse retVal = ((ListsSoap)(this)).EndUpdateListItems(result);
            return retVal.Body.UpdateListItemsResult;
        }
        
        private System.IAsyncResult OnBeginUpdateListItems(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            System.Xml.Linq.XElement updates = ((System.Xml.Linq.XElement)(inValues[1]));
            return this.BeginUpdateListItems(listName, updates, callback, asyncState);
        }
        
        private object[] OnEndUpdateListItems(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndUpdateListItems(result);
            return new object[] {
                    retVal};
        }
        
        private void OnUpdateListItemsCompleted(object state) {
            if ((this.UpdateListItemsCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.UpdateListItemsCompleted(this, new UpdateListItemsCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void UpdateListItemsAsync(string listName, System.Xml.Linq.XElement updates) {
            this.UpdateListItemsAsync(listName, updates, null);
        }
        
        public void UpdateListItemsAsync(string listName, System.Xml.Linq.XElement updates, object userState) {
            if ((this.UpdateListItemsOperationDelegate == null)) {
                this.UpdateListItemsOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginUpdateListItems);
            }
            if ((this.UpdateListItemsEndOperationDelegate == null)) {
                this.UpdateListItemsEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndUpdateListItems);
            }
            if ((this.OnUpdateListItemsCompletedDelegate == null)) {
                this.OnUpdateListItemsCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnUpdateListItemsCompleted);
            }
            base.InvokeAsync(this.UpdateListItemsOperationDelegate, new object[] {
                        listName,
                        updates}, this.UpdateListItemsEndOperationDelegate, this.OnUpdateListItemsCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginAddDiscussionBoardItem(AddDiscussionBoardItemRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginAddDiscussionBoardItem(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginAddDiscussionBoardItem(string listName, byte[] message, System.AsyncCallback callback, object asyncState) {
            AddDiscussionBoardItemRequest inValue = new AddDiscussionBoardItemRequest();
            inValue.Body = new AddDiscussionBoardItemRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.message = message;
            return ((ListsSoap)(this)).BeginAddDiscussionBoardItem(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AddDiscussionBoardItemResponse ListsSoap.EndAddDiscussionBoardItem(System.IAsyncResult result) {
            return base.Channel.EndAddDiscussionBoardItem(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndAddDiscussionBoardItem(System.IAsyncResult result) {
            AddDiscussionBoardItemResponse retVal = ((ListsSoap)(this)).EndAddDiscussionBoardItem(result);
            return retVal.Body.AddDiscussionBoardItemResult;
        }
        
        private System.IAsyncResult OnBeginAddDiscussionBoardItem(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            byte[] message = ((byte[])(inValues[1]));
            return this.BeginAddDiscussionBoardItem(listName, message, callback, asyncState);
        }
        
        private object[] OnEndAddDiscussionBoardItem(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndAddDiscussionBoardItem(result);
            return new object[] {
                    retVal};
        }
        
        private void OnAddDiscussionBoardItemCompleted(object state) {
            if ((this.AddDiscussionBoardItemCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.AddDiscussionBoardItemCompleted(this, new AddDiscussionBoardItemCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void AddDiscussionBoardItemAsync(string listName, byte[] message) {
            this.AddDiscussionBoardItemAsync(listName, message, null);
        }
        
        public void AddDiscussionBoardItemAsync(string listName, byte[] message, object userState) {
            if ((this.AddDiscussionBoardItemOperationDelegate == null)) {
                this.AddDiscussionBoardItemOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginAddDiscussionBoardItem);
            }
            if ((this.AddDiscussionBoardItemEndOperationDelegate == null)) {
                this.AddDiscussionBoardItemEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndAddDiscussionBoardItem);
            }
            if ((this.OnAddDiscussionBoardItemCompletedDelegate == null)) {
                this.OnAddDiscussionBoardItemCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnAddDiscussionBoardItemCompleted);
            }
            base.InvokeAsync(this.AddDiscussionBoardItemOperationDelegate, new object[] {
                        listName,
                        message}, this.AddDiscussionBoardItemEndOperationDelegate, this.OnAddDiscussionBoardItemCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginGetVersionCollection(GetVersionCollectionRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetVersionCollection(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetVersionCollection(string strlistID, string strlistItemID, string strFieldName, System.AsyncCallback callback, object asyncState) {
            GetVersionCollectionRequest inValue = new GetVersionCollectionRequest();
            inValue.Body = new GetVersionCollectionRequestBody();
            inValue.Body.strlistID = strlistID;
            inValue.Body.strlistItemID = strlistItemID;
            inValue.Body.strFieldName = strFieldName;
            return ((ListsSoap)(this)).BeginGetVersionCollection(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetVersionCollectionResponse ListsSoap.EndGetVersionCollection(System.IAsyncResult result) {
            return base.Channel.EndGetVersionCollection(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetVersionCollection(System.IAsyncResult result) {
            GetVersionCollectionResponse retVal = ((ListsSoap)(this)).EndGetVersionCollection(result);
            return retVal.Body.GetVersionCollectionResult;
        }
        
        private System.IAsyncResult OnBeginGetVersionCollection(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string strlistID = ((string)(inValues[0]));
            string strlistItemID = ((string)(inValues[1]));
            string strFieldName = ((string)(inValues[2]));
            return this.BeginGetVersionCollection(strlistID, strlistItemID, strFieldName, callback, asyncState);
        }
        
        private object[] OnEndGetVersionCollection(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetVersionCollection(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetVersionCollectionCompleted(object state) {
            if ((this.GetVersionCollectionCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetVersionCollectionCompleted(this, new GetVersionCollectionCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetVersionCollectionAsync(string strlistID, string strlistItemID, string strFieldName) {
            this.GetVersionCollectionAsync(strlistID, strlistItemID, strFieldName, null);
        }
        
        public void GetVersionCollectionAsync(string strlistID, string strlistItemID, string strFieldName, object userState) {
            if ((this.GetVersionCollectionOperationDelegate == null)) {
                this.GetVersionCollectionOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginGetVersionCollection);
            }
            if ((this.GetVersionCollectionEndOperationDelegate == null)) {
                this.GetVersionCollectionEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndGetVersionCollection);
            }
            if ((this.OnGetVersionCollectionCompletedDelegate == null)) {
                this.OnGetVersionCollectionCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetVersionCollectionCompleted);
            }
            base.InvokeAsync(this.GetVersionCollectionOperationDelegate, new object[] {
                        strlistID,
                        strlistItemID,
                        strFieldName}, this.GetVersionCollectionEndOperationDelegate, this.OnGetVersionCollectionCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginAddAttachment(AddAttachmentRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginAddAttachment(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginAddAttachment(string listName, string listItemID, string fileName, byte[] attachment, System.AsyncCallback callback, object asyncState) {
            AddAttachmentRequest inValue = new AddAttachmentRequest();
            inValue.Body = new AddAttachmentRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.listItemID = listItemID;
            inValue.Body.fileName = fileName;
            inValue.Body.attachment = attachment;
            return ((ListsSoap)(this)).BeginAddAttachment(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        AddAttachmentResponse ListsSoap.EndAddAttachment(System.IAsyncResult result) {
            return base.Channel.EndAddAttachment(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private string EndAddAttachment(System.IAsyncResult result) {
            AddAttachmentResponse retVal = ((ListsSoap)(this)).EndAddAttachment(result);
            return retVal.Body.AddAttachmentResult;
        }
        
        private System.IAsyncResult OnBeginAddAttachment(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string listItemID = ((string)(inValues[1]));
            string fileName = ((string)(inValues[2]));
            byte[] attachment = ((byte[])(inValues[3]));
            return this.BeginAddAttachment(listName, listItemID, fileName, attachment, callback, asyncState);
        }
        
        private object[] OnEndAddAttachment(System.IAsyncResult result) {
            string retVal = this.EndAddAttachment(result);
            return new object[] {
                    retVal};
        }
        
        private void OnAddAttachmentCompleted(object state) {
            if ((this.AddAttachmentCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.AddAttachmentCompleted(this, new AddAttachmentCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void AddAttachmentAsync(string listName, string listItemID, string fileName, byte[] attachment) {
            this.AddAttachmentAsync(listName, listItemID, fileName, attachment, null);
        }
        
        public void AddAttachmentAsync(string listName, string listItemID, string fileName, byte[] attachment, object userState) {
            if ((this.AddAttachmentOperationDelegate == null)) {
                this.AddAttachmentOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginAddAttachment);
            }
            if ((this.AddAttachmentEndOperationDelegate == null)) {
                this.AddAttachmentEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndAddAttachment);
            }
            if ((this.OnAddAttachmentCompletedDelegate == null)) {
                this.OnAddAttachmentCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnAddAttachmentCompleted);
            }
            base.InvokeAsync(this.AddAttachmentOperationDelegate, new object[] {
                        listName,
                        listItemID,
                        fileName,
                        attachment}, this.AddAttachmentEndOperationDelegate, this.OnAddAttachmentCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginGetAttachmentCollection(GetAttachmentCollectionRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetAttachmentCollection(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetAttachmentCollection(string listName, string listItemID, System.AsyncCallback callback, object asyncState) {
            GetAttachmentCollectionRequest inValue = new GetAttachmentCollectionRequest();
            inValue.Body = new GetAttachmentCollectionRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.listItemID = listItemID;
            return ((ListsSoap)(this)).BeginGetAttachmentCollection(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetAttachmentCollectionResponse ListsSoap.EndGetAttachmentCollection(System.IAsyncResult result) {
            return base.Channel.EndGetAttachmentCollection(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetAttachmentCollection(System.IAsyncResult result) {
            GetAttachmentCollectionResponse retVal = ((ListsSoap)(this)).EndGetAttachmentCollection(result);
            return retVal.Body.GetAttachmentCollectionResult;
        }
        
        private System.IAsyncResult OnBeginGetAttachmentCollection(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string listItemID = ((string)(inValues[1]));
            return this.BeginGetAttachmentCollection(listName, listItemID, callback, asyncState);
        }
        
        private object[] OnEndGetAttachmentCollection(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetAttachmentCollection(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetAttachmentCollectionCompleted(object state) {
            if ((this.GetAttachmentCollectionCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetAttachmentCollectionCompleted(this, new GetAttachmentCollectionCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetAttachmentCollectionAsync(string listName, string listItemID) {
            this.GetAttachmentCollectionAsync(listName, listItemID, null);
        }
        
        public void GetAttachmentCollectionAsync(string listName, string listItemID, object userState) {
            if ((this.GetAttachmentCollectionOperationDelegate == null)) {
                this.GetAttachmentCollectionOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginGetAttachmentCollection);
            }
            if ((this.GetAttachmentCollectionEndOperationDelegate == null)) {
                this.GetAttachmentCollectionEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndGetAttachmentCollection);
            }
            if ((this.OnGetAttachmentCollectionCompletedDelegate == null)) {
                this.OnGetAttachmentCollectionCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetAttachmentCollectionCompleted);
            }
            base.InvokeAsync(this.GetAttachmentCollectionOperationDelegate, new object[] {
                        listName,
                        listItemID}, this.GetAttachmentCollectionEndOperationDelegate, this.OnGetAttachmentCollectionCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginDeleteAttachment(DeleteAttachmentRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginDeleteAttachment(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginDeleteAttachment(string listName, string listItemID, string url, System.AsyncCallback callback, object asyncState) {
            DeleteAttachmentRequest inValue = new DeleteAttachmentRequest();
            inValue.Body = new DeleteAttachmentRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.listItemID = listItemID;
            inValue.Body.url = url;
            return ((ListsSoap)(this)).BeginDeleteAttachment(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        DeleteAttachmentResponse ListsSoap.EndDeleteAttachment(System.IAsyncResult result) {
            return base.Channel.EndDeleteAttachment(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private void EndDeleteAttachment(System.IAsyncResult result) {
            ((ListsSoap)(this)).EndDeleteAttachment(result);
        }
        
        private System.IAsyncResult OnBeginDeleteAttachment(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string listItemID = ((string)(inValues[1]));
            string url = ((string)(inValues[2]));
            return this.BeginDeleteAttachment(listName, listItemID, url, callback, asyncState);
        }
        
        private object[] OnEndDeleteAttachment(System.IAsyncResult result) {
            this.EndDeleteAttachment(result);
            return null;
        }
        
        private void OnDeleteAttachmentCompleted(object state) {
            if ((this.DeleteAttachmentCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.DeleteAttachmentCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void DeleteAttachmentAsync(string listName, string listItemID, string url) {
            this.DeleteAttachmentAsync(listName, listItemID, url, null);
        }
        
        public void DeleteAttachmentAsync(string listName, string listItemID, string url, object userState) {
            if ((this.DeleteAttachmentOperationDelegate == null)) {
                this.DeleteAttachmentOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginDeleteAttachment);
            }
            if ((this.DeleteAttachmentEndOperationDelegate == null)) {
                this.DeleteAttachmentEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndDeleteAttachment);
            }
            if ((this.OnDeleteAttachmentCompletedDelegate == null)) {
                this.OnDeleteAttachmentCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnDeleteAttachmentCompleted);
            }
            base.InvokeAsync(this.DeleteAttachmentOperationDelegate, new object[] {
                        listName,
                        listItemID,
                        url}, this.DeleteAttachmentEndOperationDelegate, this.OnDeleteAttachmentCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginCheckOutFile(CheckOutFileRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginCheckOutFile(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginCheckOutFile(string pageUrl, string checkoutToLocal, string lastmodified, System.AsyncCallback callback, object asyncState) {
            CheckOutFileRequest inValue = new CheckOutFileRequest();
            inValue.Body = new CheckOutFileRequestBody();
            inValue.Body.pageUrl = pageUrl;
            inValue.Body.checkoutToLocal = checkoutToLocal;
            inValue.Body.lastmodified = lastmodified;
            return ((ListsSoap)(this)).BeginCheckOutFile(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        CheckOutFileResponse ListsSoap.EndCheckOutFile(System.IAsyncResult result) {
            return base.Channel.EndCheckOutFile(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private bool EndCheckOutFile(System.IAsyncResult result) {
            CheckOutFileResponse retVal = ((ListsSoap)(this)).EndCheckOutFile(result);
            return retVal.Body.CheckOutFileResult;
        }
        
        private System.IAsyncResult OnBeginCheckOutFile(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string pageUrl = ((string)(inValues[0]));
            string checkoutToLocal = ((string)(inValues[1]));
            string lastmodified = ((string)(inValues[2]));
            return this.BeginCheckOutFile(pageUrl, checkoutToLocal, lastmodified, callback, asyncState);
        }
        
        private object[] OnEndCheckOutFile(System.IAsyncResult result) {
            bool retVal = this.EndCheckOutFile(result);
            return new object[] {
                    retVal};
        }
        
        private void OnCheckOutFileCompleted(object state) {
            if ((this.CheckOutFileCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.CheckOutFileCompleted(this, new CheckOutFileCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void CheckOutFileAsync(string pageUrl, string checkoutToLocal, string lastmodified) {
            this.CheckOutFileAsync(pageUrl, checkoutToLocal, lastmodified, null);
        }
        
        public void CheckOutFileAsync(string pageUrl, string checkoutToLocal, string lastmodified, object userState) {
            if ((this.CheckOutFileOperationDelegate == null)) {
                this.CheckOutFileOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginCheckOutFile);
            }
            if ((this.CheckOutFileEndOperationDelegate == null)) {
                this.CheckOutFileEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndCheckOutFile);
            }
            if ((this.OnCheckOutFileCompletedDelegate == null)) {
                this.OnCheckOutFileCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnCheckOutFileCompleted);
            }
            base.InvokeAsync(this.CheckOutFileOperationDelegate, new object[] {
                        pageUrl,
                        checkoutToLocal,
                        lastmodified}, this.CheckOutFileEndOperationDelegate, this.OnCheckOutFileCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginUndoCheckOut(UndoCheckOutRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginUndoCheckOut(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginUndoCheckOut(string pageUrl, System.AsyncCallback callback, object asyncState) {
            UndoCheckOutRequest inValue = new UndoCheckOutRequest();
            inValue.Body = new UndoCheckOutRequestBody();
            inValue.Body.pageUrl = pageUrl;
            return ((ListsSoap)(this)).BeginUndoCheckOut(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UndoCheckOutResponse ListsSoap.EndUndoCheckOut(System.IAsyncResult result) {
            return base.Channel.EndUndoCheckOut(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private bool EndUndoCheckOut(System.IAsyncResult result) {
            UndoCheckOutResponse retVal = ((ListsSoap)(this)).EndUndoCheckOut(result);
            return retVal.Body.UndoCheckOutResult;
        }
        
        private System.IAsyncResult OnBeginUndoCheckOut(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string pageUrl = ((string)(inValues[0]));
            return this.BeginUndoCheckOut(pageUrl, callback, asyncState);
        }
        
        private object[] OnEndUndoCheckOut(System.IAsyncResult result) {
            bool retVal = this.EndUndoCheckOut(result);
            return new object[] {
                    retVal};
        }
        
        private void OnUndoCheckOutCompleted(object state) {
            if ((this.UndoCheckOutCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.UndoCheckOutCompleted(this, new UndoCheckOutCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void UndoCheckOutAsync(string pageUrl) {
            this.UndoCheckOutAsync(pageUrl, null);
        }
        
        public void UndoCheckOutAsync(string pageUrl, object userState) {
            if ((this.UndoCheckOutOperationDelegate == null)) {
                this.UndoCheckOutOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginUndoCheckOut);
            }
            if ((this.UndoCheckOutEndOperationDelegate == null)) {
                this.UndoCheckOutEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndUndoCheckOut);
            }
            if ((this.OnUndoCheckOutCompletedDelegate == null)) {
                this.OnUndoCheckOutCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnUndoCheckOutCompleted);
            }
            base.InvokeAsync(this.UndoCheckOutOperationDelegate, new object[] {
                        pageUrl}, this.UndoCheckOutEndOperationDelegate, this.OnUndoCheckOutCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginCheckInFile(CheckInFileRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginCheckInFile(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginCheckInFile(string pageUrl, string comment, string CheckinType, System.AsyncCallback callback, object asyncState) {
            CheckInFileRequest inValue = new CheckInFileRequest();
            inValue.Body = new CheckInFileRequestBody();
            inValue.Body.pageUrl = pageUrl;
            inValue.Body.comment = comment;
            inValue.Body.CheckinType = CheckinType;
            return ((ListsSoap)(this)).BeginCheckInFile(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        CheckInFileResponse ListsSoap.EndCheckInFile(System.IAsyncResult result) {
            return base.Channel.EndCheckInFile(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private bool EndCheckInFile(System.IAsyncResult result) {
            CheckInFileResponse retVal = ((ListsSoap)(this)).EndCheckInFile(result);
            return retVal.Body.CheckInFileResult;
        }
        
        private System.IAsyncResult OnBeginCheckInFile(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string pageUrl = ((string)(inValues[0]));
            string comment = ((string)(inValues[1]));
            string CheckinType = ((string)(inValues[2]));
            return this.BeginCheckInFile(pageUrl, comment, CheckinType, callback, asyncState);
        }
        
        private object[] OnEndCheckInFile(System.IAsyncResult result) {
            bool retVal = this.EndCheckInFile(result);
            return new object[] {
                    retVal};
        }
        
        private void OnCheckInFileCompleted(object state) {
            if ((this.CheckInFileCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.CheckInFileCompleted(this, new CheckInFileCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void CheckInFileAsync(string pageUrl, string comment, string CheckinType) {
            this.CheckInFileAsync(pageUrl, comment, CheckinType, null);
        }
        
        public void CheckInFileAsync(string pageUrl, string comment, string CheckinType, object userState) {
            if ((this.CheckInFileOperationDelegate == null)) {
                this.CheckInFileOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginCheckInFile);
            }
            if ((this.CheckInFileEndOperationDelegate == null)) {
                this.CheckInFileEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndCheckInFile);
            }
            if ((this.OnCheckInFileCompletedDelegate == null)) {
                this.OnCheckInFileCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnCheckInFileCompleted);
            }
            base.InvokeAsync(this.CheckInFileOperationDelegate, new object[] {
                        pageUrl,
                        comment,
                        CheckinType}, this.CheckInFileEndOperationDelegate, this.OnCheckInFileCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginGetListContentTypes(GetListContentTypesRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetListContentTypes(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetListContentTypes(string listName, string contentTypeId, System.AsyncCallback callback, object asyncState) {
            GetListContentTypesRequest inValue = new GetListContentTypesRequest();
            inValue.Body = new GetListContentTypesRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            return ((ListsSoap)(this)).BeginGetListContentTypes(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListContentTypesResponse ListsSoap.EndGetListContentTypes(System.IAsyncResult result) {
            return base.Channel.EndGetListContentTypes(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetListContentTypes(System.IAsyncResult result) {
            GetListContentTypesResponse retVal = ((ListsSoap)(this)).EndGetListContentTypes(result);
            return retVal.Body.GetListContentTypesResult;
        }
        
        private System.IAsyncResult OnBeginGetListContentTypes(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string contentTypeId = ((string)(inValues[1]));
            return this.BeginGetListContentTypes(listName, contentTypeId, callback, asyncState);
        }
        
        private object[] OnEndGetListContentTypes(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetListContentTypes(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetListContentTypesCompleted(object state) {
            if ((this.GetListContentTypesCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetListContentTypesCompleted(this, new GetListContentTypesCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetListContentTypesAsync(string listName, string contentTypeId) {
            this.GetListContentTypesAsync(listName, contentTypeId, null);
        }
        
        public void GetListContentTypesAsync(string listName, string contentTypeId, object userState) {
            if ((this.GetListContentTypesOperationDelegate == null)) {
                this.GetListContentTypesOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginGetListContentTypes);
            }
            if ((this.GetListContentTypesEndOperationDelegate == null)) {
                this.GetListContentTypesEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndGetListContentTypes);
            }
            if ((this.OnGetListContentTypesCompletedDelegate == null)) {
                this.OnGetListContentTypesCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetListContentTypesCompleted);
            }
            base.InvokeAsync(this.GetListContentTypesOperationDelegate, new object[] {
                        listName,
                        contentTypeId}, this.GetListContentTypesEndOperationDelegate, this.OnGetListContentTypesCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginGetListContentType(GetListContentTypeRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetListContentType(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginGetListContentType(string listName, string contentTypeId, System.AsyncCallback callback, object asyncState) {
            GetListContentTypeRequest inValue = new GetListContentTypeRequest();
            inValue.Body = new GetListContentTypeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            return ((ListsSoap)(this)).BeginGetListContentType(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        GetListContentTypeResponse ListsSoap.EndGetListContentType(System.IAsyncResult result) {
            return base.Channel.EndGetListContentType(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndGetListContentType(System.IAsyncResult result) {
            GetListContentTypeResponse retVal = ((ListsSoap)(this)).EndGetListContentType(result);
            return retVal.Body.GetListContentTypeResult;
        }
        
        private System.IAsyncResult OnBeginGetListContentType(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string contentTypeId = ((string)(inValues[1]));
            return this.BeginGetListContentType(listName, contentTypeId, callback, asyncState);
        }
        
        private object[] OnEndGetListContentType(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndGetListContentType(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetListContentTypeCompleted(object state) {
            if ((this.GetListContentTypeCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetListContentTypeCompleted(this, new GetListContentTypeCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetListContentTypeAsync(string listName, string contentTypeId) {
            this.GetListContentTypeAsync(listName, contentTypeId, null);
        }
        
        public void GetListContentTypeAsync(string listName, string contentTypeId, object userState) {
            if ((this.GetListContentTypeOperationDelegate == null)) {
                this.GetListContentTypeOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginGetListContentType);
            }
            if ((this.GetListContentTypeEndOperationDelegate == null)) {
                this.GetListContentTypeEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndGetListContentType);
            }
            if ((this.OnGetListContentTypeCompletedDelegate == null)) {
                this.OnGetListContentTypeCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetListContentTypeCompleted);
            }
            base.InvokeAsync(this.GetListContentTypeOperationDelegate, new object[] {
                        listName,
                        contentTypeId}, this.GetListContentTypeEndOperationDelegate, this.OnGetListContentTypeCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginCreateContentType(CreateContentTypeRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginCreateContentType(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginCreateContentType(string listName, string displayName, string parentType, System.Xml.Linq.XElement fields, System.Xml.Linq.XElement contentTypeProperties, string addToView, System.AsyncCallback callback, object asyncState) {
            CreateContentTypeRequest inValue = new CreateContentTypeRequest();
            inValue.Body = new CreateContentTypeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.displayName = displayName;
            inValue.Body.parentType = parentType;
            inValue.Body.fields = fields;
            inValue.Body.contentTypeProperties = contentTypeProperties;
            inValue.Body.addToView = addToView;
            return ((ListsSoap)(this)).BeginCreateContentType(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        CreateContentTypeResponse ListsSoap.EndCreateContentType(System.IAsyncResult result) {
            return base.Channel.EndCreateContentType(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private string EndCreateContentType(System.IAsyncResult result) {
            CreateContentTypeResponse retVal = ((ListsSoap)(this)).EndCreateContentType(result);
            return retVal.Body.CreateContentTypeResult;
        }
        
        private System.IAsyncResult OnBeginCreateContentType(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string displayName = ((string)(inValues[1]));
            string parentType = ((string)(inValues[2]));
            System.Xml.Linq.XElement fields = ((System.Xml.Linq.XElement)(inValues[3]));
            System.Xml.Linq.XElement contentTypeProperties = ((System.Xml.Linq.XElement)(inValues[4]));
            string addToView = ((string)(inValues[5]));
            return this.BeginCreateContentType(listName, displayName, parentType, fields, contentTypeProperties, addToView, callback, asyncState);
        }
        
        private object[] OnEndCreateContentType(System.IAsyncResult result) {
            string retVal = this.EndCreateContentType(result);
            return new object[] {
                    retVal};
        }
        
        private void OnCreateContentTypeCompleted(object state) {
            if ((this.CreateContentTypeCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.CreateContentTypeCompleted(this, new CreateContentTypeCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void CreateContentTypeAsync(string listName, string displayName, string parentType, System.Xml.Linq.XElement fields, System.Xml.Linq.XElement contentTypeProperties, string addToView) {
            this.CreateContentTypeAsync(listName, displayName, parentType, fields, contentTypeProperties, addToView, null);
        }
        
        public void CreateContentTypeAsync(string listName, string displayName, string parentType, System.Xml.Linq.XElement fields, System.Xml.Linq.XElement contentTypeProperties, string addToView, object userState) {
            if ((this.CreateContentTypeOperationDelegate == null)) {
                this.CreateContentTypeOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginCreateContentType);
            }
            if ((this.CreateContentTypeEndOperationDelegate == null)) {
                this.CreateContentTypeEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndCreateContentType);
            }
            if ((this.OnCreateContentTypeCompletedDelegate == null)) {
                this.OnCreateContentTypeCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnCreateContentTypeCompleted);
            }
            base.InvokeAsync(this.CreateContentTypeOperationDelegate, new object[] {
                        listName,
                        displayName,
                        parentType,
                        fields,
                        contentTypeProperties,
                        addToView}, this.CreateContentTypeEndOperationDelegate, this.OnCreateContentTypeCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginUpdateContentType(UpdateContentTypeRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginUpdateContentType(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginUpdateContentType(string listName, string contentTypeId, System.Xml.Linq.XElement contentTypeProperties, System.Xml.Linq.XElement newFields, System.Xml.Linq.XElement updateFields, System.Xml.Linq.XElement deleteFields, string addToView, System.AsyncCallback callback, object asyncState) {
            UpdateContentTypeRequest inValue = new UpdateContentTypeRequest();
            inValue.Body = new UpdateContentTypeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.contentTypeProperties = contentTypeProperties;
            inValue.Body.newFields = newFields;
            inValue.Body.updateFields = updateFields;
            inValue.Body.deleteFields = deleteFields;
            inValue.Body.addToView = addToView;
            return ((ListsSoap)(this)).BeginUpdateContentType(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateContentTypeResponse ListsSoap.EndUpdateContentType(System.IAsyncResult result) {
            return base.Channel.EndUpdateContentType(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndUpdateContentType(System.IAsyncResult result) {
            UpdateContentTypeResponse retVal = ((ListsSoap)(this)).EndUpdateContentType(result);
            return retVal.Body.UpdateContentTypeResult;
        }
        
        private System.IAsyncResult OnBeginUpdateContentType(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string contentTypeId = ((string)(inValues[1]));
            System.Xml.Linq.XElement contentTypeProperties = ((System.Xml.Linq.XElement)(inValues[2]));
            System.Xml.Linq.XElement newFields = ((System.Xml.Linq.XElement)(inValues[3]));
            System.Xml.Linq.XElement updateFields = ((System.Xml.Linq.XElement)(inValues[4]));
            System.Xml.Linq.XElement deleteFields = ((System.Xml.Linq.XElement)(inValues[5]));
            string addToView = ((string)(inValues[6]));
            return this.BeginUpdateContentType(listName, contentTypeId, contentTypeProperties, newFields, updateFields, deleteFields, addToView, callback, asyncState);
        }
        
        private object[] OnEndUpdateContentType(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndUpdateContentType(result);
            return new object[] {
                    retVal};
        }
        
        private void OnUpdateContentTypeCompleted(object state) {
            if ((this.UpdateContentTypeCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.UpdateContentTypeCompleted(this, new UpdateContentTypeCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void UpdateContentTypeAsync(string listName, string contentTypeId, System.Xml.Linq.XElement contentTypeProperties, System.Xml.Linq.XElement newFields, System.Xml.Linq.XElement updateFields, System.Xml.Linq.XElement deleteFields, string addToView) {
            this.UpdateContentTypeAsync(listName, contentTypeId, contentTypeProperties, newFields, updateFields, deleteFields, addToView, null);
        }
        
        public void UpdateContentTypeAsync(string listName, string contentTypeId, System.Xml.Linq.XElement contentTypeProperties, System.Xml.Linq.XElement newFields, System.Xml.Linq.XElement updateFields, System.Xml.Linq.XElement deleteFields, string addToView, object userState) {
            if ((this.UpdateContentTypeOperationDelegate == null)) {
                this.UpdateContentTypeOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginUpdateContentType);
            }
            if ((this.UpdateContentTypeEndOperationDelegate == null)) {
                this.UpdateContentTypeEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndUpdateContentType);
            }
            if ((this.OnUpdateContentTypeCompletedDelegate == null)) {
                this.OnUpdateContentTypeCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnUpdateContentTypeCompleted);
            }
            base.InvokeAsync(this.UpdateContentTypeOperationDelegate, new object[] {
                        listName,
                        contentTypeId,
                        contentTypeProperties,
                        newFields,
                        updateFields,
                        deleteFields,
                        addToView}, this.UpdateContentTypeEndOperationDelegate, this.OnUpdateContentTypeCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginDeleteContentType(DeleteContentTypeRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginDeleteContentType(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginDeleteContentType(string listName, string contentTypeId, System.AsyncCallback callback, object asyncState) {
            DeleteContentTypeRequest inValue = new DeleteContentTypeRequest();
            inValue.Body = new DeleteContentTypeRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            return ((ListsSoap)(this)).BeginDeleteContentType(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        DeleteContentTypeResponse ListsSoap.EndDeleteContentType(System.IAsyncResult result) {
            return base.Channel.EndDeleteContentType(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndDeleteContentType(System.IAsyncResult result) {
            DeleteContentTypeResponse retVal = ((ListsSoap)(this)).EndDeleteContentType(result);
            return retVal.Body.DeleteContentTypeResult;
        }
        
        private System.IAsyncResult OnBeginDeleteContentType(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string contentTypeId = ((string)(inValues[1]));
            return this.BeginDeleteContentType(listName, contentTypeId, callback, asyncState);
        }
        
        private object[] OnEndDeleteContentType(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndDeleteContentType(result);
            return new object[] {
                    retVal};
        }
        
        private void OnDeleteContentTypeCompleted(object state) {
            if ((this.DeleteContentTypeCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.DeleteContentTypeCompleted(this, new DeleteContentTypeCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void DeleteContentTypeAsync(string listName, string contentTypeId) {
            this.DeleteContentTypeAsync(listName, contentTypeId, null);
        }
        
        public void DeleteContentTypeAsync(string listName, string contentTypeId, object userState) {
            if ((this.DeleteContentTypeOperationDelegate == null)) {
                this.DeleteContentTypeOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginDeleteContentType);
            }
            if ((this.DeleteContentTypeEndOperationDelegate == null)) {
                this.DeleteContentTypeEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndDeleteContentType);
            }
            if ((this.OnDeleteContentTypeCompletedDelegate == null)) {
                this.OnDeleteContentTypeCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnDeleteContentTypeCompleted);
            }
            base.InvokeAsync(this.DeleteContentTypeOperationDelegate, new object[] {
                        listName,
                        contentTypeId}, this.DeleteContentTypeEndOperationDelegate, this.OnDeleteContentTypeCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginUpdateContentTypeXmlDocument(UpdateContentTypeXmlDocumentRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginUpdateContentTypeXmlDocument(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginUpdateContentTypeXmlDocument(string listName, string contentTypeId, System.Xml.Linq.XElement newDocument, System.AsyncCallback callback, object asyncState) {
            UpdateContentTypeXmlDocumentRequest inValue = new UpdateContentTypeXmlDocumentRequest();
            inValue.Body = new UpdateContentTypeXmlDocumentRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.newDocument = newDocument;
            return ((ListsSoap)(this)).BeginUpdateContentTypeXmlDocument(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateContentTypeXmlDocumentResponse ListsSoap.EndUpdateContentTypeXmlDocument(System.IAsyncResult result) {
            return base.Channel.EndUpdateContentTypeXmlDocument(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndUpdateContentTypeXmlDocument(System.IAsyncResult result) {
            UpdateContentTypeXmlDocumentResponse retVal = ((ListsSoap)(this)).EndUpdateContentTypeXmlDocument(result);
            return retVal.Body.UpdateContentTypeXmlDocumentResult;
        }
        
        private System.IAsyncResult OnBeginUpdateContentTypeXmlDocument(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string contentTypeId = ((string)(inValues[1]));
            System.Xml.Linq.XElement newDocument = ((System.Xml.Linq.XElement)(inValues[2]));
            return this.BeginUpdateContentTypeXmlDocument(listName, contentTypeId, newDocument, callback, asyncState);
        }
        
        private object[] OnEndUpdateContentTypeXmlDocument(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndUpdateContentTypeXmlDocument(result);
            return new object[] {
                    retVal};
        }
        
        private void OnUpdateContentTypeXmlDocumentCompleted(object state) {
            if ((this.UpdateContentTypeXmlDocumentCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.UpdateContentTypeXmlDocumentCompleted(this, new UpdateContentTypeXmlDocumentCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void UpdateContentTypeXmlDocumentAsync(string listName, string contentTypeId, System.Xml.Linq.XElement newDocument) {
            this.UpdateContentTypeXmlDocumentAsync(listName, contentTypeId, newDocument, null);
        }
        
        public void UpdateContentTypeXmlDocumentAsync(string listName, string contentTypeId, System.Xml.Linq.XElement newDocument, object userState) {
            if ((this.UpdateContentTypeXmlDocumentOperationDelegate == null)) {
                this.UpdateContentTypeXmlDocumentOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginUpdateContentTypeXmlDocument);
            }
            if ((this.UpdateContentTypeXmlDocumentEndOperationDelegate == null)) {
                this.UpdateContentTypeXmlDocumentEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndUpdateContentTypeXmlDocument);
            }
            if ((this.OnUpdateContentTypeXmlDocumentCompletedDelegate == null)) {
                this.OnUpdateContentTypeXmlDocumentCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnUpdateContentTypeXmlDocumentCompleted);
            }
            base.InvokeAsync(this.UpdateContentTypeXmlDocumentOperationDelegate, new object[] {
                        listName,
                        contentTypeId,
                        newDocument}, this.UpdateContentTypeXmlDocumentEndOperationDelegate, this.OnUpdateContentTypeXmlDocumentCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginUpdateContentTypesXmlDocument(UpdateContentTypesXmlDocumentRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginUpdateContentTypesXmlDocument(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginUpdateContentTypesXmlDocument(string listName, System.Xml.Linq.XElement newDocument, System.AsyncCallback callback, object asyncState) {
            UpdateContentTypesXmlDocumentRequest inValue = new UpdateContentTypesXmlDocumentRequest();
            inValue.Body = new UpdateContentTypesXmlDocumentRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.newDocument = newDocument;
            return ((ListsSoap)(this)).BeginUpdateContentTypesXmlDocument(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        UpdateContentTypesXmlDocumentResponse ListsSoap.EndUpdateContentTypesXmlDocument(System.IAsyncResult result) {
            return base.Channel.EndUpdateContentTypesXmlDocument(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndUpdateContentTypesXmlDocument(System.IAsyncResult result) {
            UpdateContentTypesXmlDocumentResponse retVal = ((ListsSoap)(this)).EndUpdateContentTypesXmlDocument(result);
            return retVal.Body.UpdateContentTypesXmlDocumentResult;
        }
        
        private System.IAsyncResult OnBeginUpdateContentTypesXmlDocument(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            System.Xml.Linq.XElement newDocument = ((System.Xml.Linq.XElement)(inValues[1]));
            return this.BeginUpdateContentTypesXmlDocument(listName, newDocument, callback, asyncState);
        }
        
        private object[] OnEndUpdateContentTypesXmlDocument(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndUpdateContentTypesXmlDocument(result);
            return new object[] {
                    retVal};
        }
        
        private void OnUpdateContentTypesXmlDocumentCompleted(object state) {
            if ((this.UpdateContentTypesXmlDocumentCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.UpdateContentTypesXmlDocumentCompleted(this, new UpdateContentTypesXmlDocumentCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void UpdateContentTypesXmlDocumentAsync(string listName, System.Xml.Linq.XElement newDocument) {
            this.UpdateContentTypesXmlDocumentAsync(listName, newDocument, null);
        }
        
        public void UpdateContentTypesXmlDocumentAsync(string listName, System.Xml.Linq.XElement newDocument, object userState) {
            if ((this.UpdateContentTypesXmlDocumentOperationDelegate == null)) {
                this.UpdateContentTypesXmlDocumentOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginUpdateContentTypesXmlDocument);
            }
            if ((this.UpdateContentTypesXmlDocumentEndOperationDelegate == null)) {
                this.UpdateContentTypesXmlDocumentEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndUpdateContentTypesXmlDocument);
            }
            if ((this.OnUpdateContentTypesXmlDocumentCompletedDelegate == null)) {
                this.OnUpdateContentTypesXmlDocumentCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnUpdateContentTypesXmlDocumentCompleted);
            }
            base.InvokeAsync(this.UpdateContentTypesXmlDocumentOperationDelegate, new object[] {
                        listName,
                        newDocument}, this.UpdateContentTypesXmlDocumentEndOperationDelegate, this.OnUpdateContentTypesXmlDocumentCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginDeleteContentTypeXmlDocument(DeleteContentTypeXmlDocumentRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginDeleteContentTypeXmlDocument(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginDeleteContentTypeXmlDocument(string listName, string contentTypeId, string documentUri, System.AsyncCallback callback, object asyncState) {
            DeleteContentTypeXmlDocumentRequest inValue = new DeleteContentTypeXmlDocumentRequest();
            inValue.Body = new DeleteContentTypeXmlDocumentRequestBody();
            inValue.Body.listName = listName;
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.documentUri = documentUri;
            return ((ListsSoap)(this)).BeginDeleteContentTypeXmlDocument(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        DeleteContentTypeXmlDocumentResponse ListsSoap.EndDeleteContentTypeXmlDocument(System.IAsyncResult result) {
            return base.Channel.EndDeleteContentTypeXmlDocument(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndDeleteContentTypeXmlDocument(System.IAsyncResult result) {
            DeleteContentTypeXmlDocumentResponse retVal = ((ListsSoap)(this)).EndDeleteContentTypeXmlDocument(result);
            return retVal.Body.DeleteContentTypeXmlDocumentResult;
        }
        
        private System.IAsyncResult OnBeginDeleteContentTypeXmlDocument(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string listName = ((string)(inValues[0]));
            string contentTypeId = ((string)(inValues[1]));
            string documentUri = ((string)(inValues[2]));
            return this.BeginDeleteContentTypeXmlDocument(listName, contentTypeId, documentUri, callback, asyncState);
        }
        
        private object[] OnEndDeleteContentTypeXmlDocument(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndDeleteContentTypeXmlDocument(result);
            return new object[] {
                    retVal};
        }
        
        private void OnDeleteContentTypeXmlDocumentCompleted(object state) {
            if ((this.DeleteContentTypeXmlDocumentCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.DeleteContentTypeXmlDocumentCompleted(this, new DeleteContentTypeXmlDocumentCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void DeleteContentTypeXmlDocumentAsync(string listName, string contentTypeId, string documentUri) {
            this.DeleteContentTypeXmlDocumentAsync(listName, contentTypeId, documentUri, null);
        }
        
        public void DeleteContentTypeXmlDocumentAsync(string listName, string contentTypeId, string documentUri, object userState) {
            if ((this.DeleteContentTypeXmlDocumentOperationDelegate == null)) {
                this.DeleteContentTypeXmlDocumentOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginDeleteContentTypeXmlDocument);
            }
            if ((this.DeleteContentTypeXmlDocumentEndOperationDelegate == null)) {
                this.DeleteContentTypeXmlDocumentEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndDeleteContentTypeXmlDocument);
            }
            if ((this.OnDeleteContentTypeXmlDocumentCompletedDelegate == null)) {
                this.OnDeleteContentTypeXmlDocumentCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnDeleteContentTypeXmlDocumentCompleted);
            }
            base.InvokeAsync(this.DeleteContentTypeXmlDocumentOperationDelegate, new object[] {
                        listName,
                        contentTypeId,
                        documentUri}, this.DeleteContentTypeXmlDocumentEndOperationDelegate, this.OnDeleteContentTypeXmlDocumentCompletedDelegate, userState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.IAsyncResult ListsSoap.BeginApplyContentTypeToList(ApplyContentTypeToListRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginApplyContentTypeToList(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.IAsyncResult BeginApplyContentTypeToList(string webUrl, string contentTypeId, string listName, System.AsyncCallback callback, object asyncState) {
            ApplyContentTypeToListRequest inValue = new ApplyContentTypeToListRequest();
            inValue.Body = new ApplyContentTypeToListRequestBody();
            inValue.Body.webUrl = webUrl;
            inValue.Body.contentTypeId = contentTypeId;
            inValue.Body.listName = listName;
            return ((ListsSoap)(this)).BeginApplyContentTypeToList(inValue, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ApplyContentTypeToListResponse ListsSoap.EndApplyContentTypeToList(System.IAsyncResult result) {
            return base.Channel.EndApplyContentTypeToList(result);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        private System.Xml.Linq.XElement EndApplyContentTypeToList(System.IAsyncResult result) {
            ApplyContentTypeToListResponse retVal = ((ListsSoap)(this)).EndApplyContentTypeToList(result);
            return retVal.Body.ApplyContentTypeToListResult;
        }
        
        private System.IAsyncResult OnBeginApplyContentTypeToList(object[] inValues, System.AsyncCallback callback, object asyncState) {
            string webUrl = ((string)(inValues[0]));
            string contentTypeId = ((string)(inValues[1]));
            string listName = ((string)(inValues[2]));
            return this.BeginApplyContentTypeToList(webUrl, contentTypeId, listName, callback, asyncState);
        }
        
        private object[] OnEndApplyContentTypeToList(System.IAsyncResult result) {
            System.Xml.Linq.XElement retVal = this.EndApplyContentTypeToList(result);
            return new object[] {
                    retVal};
        }
        
        private void OnApplyContentTypeToListCompleted(object state) {
            if ((this.ApplyContentTypeToListCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.ApplyContentTypeToListCompleted(this, new ApplyContentTypeToListCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void ApplyContentTypeToListAsync(string webUrl, string contentTypeId, string listName) {
            this.ApplyContentTypeToListAsync(webUrl, contentTypeId, listName, null);
        }
        
        public void ApplyContentTypeToListAsync(string webUrl, string contentTypeId, string listName, object userState) {
            if ((this.ApplyContentTypeToListOperationDelegate == null)) {
                this.ApplyContentTypeToListOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginApplyContentTypeToList);
            }
            if ((this.ApplyContentTypeToListEndOperationDelegate == null)) {
                this.ApplyContentTypeToListEndOperationDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndApplyContentTypeToList);
            }
            if ((this.OnApplyContentTypeToListCompletedDelegate == null)) {
                this.OnApplyContentTypeToListCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnApplyContentTypeToListCompleted);
            }
            base.InvokeAsync(this.ApplyContentTypeToListOperationDelegate, new object[] {
                        webUrl,
                        contentTypeId,
                        listName}, this.ApplyContentTypeToListEndOperationDelegate, this.OnApplyContentTypeToListCompletedDelegate, userState);
        }
        
        private System.IAsyncResult OnBeginOpen(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return ((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(callback, asyncState);
        }
        
        private object[] OnEndOpen(System.IAsyncResult result) {
            ((System.ServiceModel.ICommunicationObject)(this)).EndOpen(result);
            return null;
        }
        
        private void OnOpenCompleted(object state) {
            if ((this.OpenCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.OpenCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void OpenAsync() {
            this.OpenAsync(null);
        }
        
        public void OpenAsync(object userState) {
            if ((this.OnBeginOpenDelegate == null)) {
                this.OnBeginOpenDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginOpen);
            }
            if ((this.OnEndOpenDelegate == null)) {
                this.OnEndOpenDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndOpen);
            }
            if ((this.OnOpenCompletedDelegate == null)) {
                this.OnOpenCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnOpenCompleted);
            }
            base.InvokeAsync(this.OnBeginOpenDelegate, null, this.OnEndOpenDelegate, this.OnOpenCompletedDelegate, userState);
        }
        
        private System.IAsyncResult OnBeginClose(object[] inValues, System.AsyncCallback callback, object asyncState) {
            return ((System.ServiceModel.ICommunicationObject)(this)).BeginClose(callback, asyncState);
        }
        
        private object[] OnEndClose(System.IAsyncResult result) {
            ((System.ServiceModel.ICommunicationObject)(this)).EndClose(result);
            return null;
        }
        
        private void OnCloseCompleted(object state) {
            if ((this.CloseCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.CloseCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void CloseAsync() {
            this.CloseAsync(null);
        }
        
        public void CloseAsync(object userState) {
            if ((this.OnBeginCloseDelegate == null)) {
                this.OnBeginCloseDelegate = new System.ServiceModel.ClientBase<ListsSoap>.BeginOperationDelegate(this.OnBeginClose);
            }
            if ((this.OnEndCloseDelegate == null)) {
                this.OnEndCloseDelegate = new System.ServiceModel.ClientBase<ListsSoap>.EndOperationDelegate(this.OnEndClose);
            }
            if ((this.OnCloseCompletedDelegate == null)) {
                this.OnCloseCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnCloseCompleted);
            }
            base.InvokeAsync(this.OnBeginCloseDelegate, null, this.OnEndCloseDelegate, this.OnCloseCompletedDelegate, userState);
        }
        
        protected override ListsSoap CreateChannel() {
            return new ListsSoapClientChannel(this);
        }
        
        private class ListsSoapClientChannel : System.ServiceModel.ClientBase<ListsSoap>.ChannelBase<ListsSoap>, ListsSoap {
            
            public ListsSoapClientChannel(System.ServiceModel.ClientBase<ListsSoap> client) : 
                    base(client) {
            }
            
            public System.IAsyncResult BeginGetList(GetListRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetList", _args, callback, asyncState);
                return _result;
            }
            
            public GetListResponse EndGetList(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetListResponse _result = ((GetListResponse)(base.EndInvoke("GetList", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetListAndView(GetListAndViewRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetListAndView", _args, callback, asyncState);
                return _result;
            }
            
            public GetListAndViewResponse EndGetListAndView(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetListAndViewResponse _result = ((GetListAndViewResponse)(base.EndInvoke("GetListAndView", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginDeleteList(DeleteListRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("DeleteList", _args, callback, asyncState);
                return _result;
            }
            
            public DeleteListResponse EndDeleteList(System.IAsyncResult result) {
                object[] _args = new object[0];
                DeleteListResponse _result = ((DeleteListResponse)(base.EndInvoke("DeleteList", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginAddList(AddListRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("AddList", _args, callback, asyncState);
                return _result;
            }
            
            public AddListResponse EndAddList(System.IAsyncResult result) {
                object[] _args = new object[0];
                AddListResponse _result = ((AddListResponse)(base.EndInvoke("AddList", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginAddListFromFeature(AddListFromFeatureRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("AddListFromFeature", _args, callback, asyncState);
                return _result;
            }
            
            public AddListFromFeatureResponse EndAddListFromFeature(System.IAsyncResult result) {
                object[] _args = new object[0];
                AddListFromFeatureResponse _result = ((AddListFromFeatureResponse)(base.EndInvoke("AddListFromFeature", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginUpdateList(UpdateListRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("UpdateList", _args, callback, asyncState);
                return _result;
            }
            
            public UpdateListResponse EndUpdateList(System.IAsyncResult result) {
                object[] _args = new object[0];
                UpdateListResponse _result = ((UpdateListResponse)(base.EndInvoke("UpdateList", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetListCollection(GetListCollectionRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetListCollection", _args, callback, asyncState);
                return _result;
            }
            
            public GetListCollectionResponse EndGetListCollection(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetListCollectionResponse _result = ((GetListCollectionResponse)(base.EndInvoke("GetListCollection", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetListItems(GetListItemsRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetListItems", _args, callback, asyncState);
                return _result;
            }
            
            public GetListItemsResponse EndGetListItems(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetListItemsResponse _result = ((GetListItemsResponse)(base.EndInvoke("GetListItems", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetListItemChanges(GetListItemChangesRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetListItemChanges", _args, callback, asyncState);
                return _result;
            }
            
            public GetListItemChangesResponse EndGetListItemChanges(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetListItemChangesResponse _result = ((GetListItemChangesResponse)(base.EndInvoke("GetListItemChanges", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetListItemChangesSinceToken(GetListItemChangesSinceTokenRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetListItemChangesSinceToken", _args, callback, asyncState);
                return _result;
            }
            
            public GetListItemChangesSinceTokenResponse EndGetListItemChangesSinceToken(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetListItemChangesSinceTokenResponse _result = ((GetListItemChangesSinceTokenResponse)(base.EndInvoke("GetListItemChangesSinceToken", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginUpdateListItems(UpdateListItemsRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("UpdateListItems", _args, callback, asyncState);
                return _result;
            }
            
            public UpdateListItemsResponse EndUpdateListItems(System.IAsyncResult result) {
                object[] _args = new object[0];
                UpdateListItemsResponse _result = ((UpdateListItemsResponse)(base.EndInvoke("UpdateListItems", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginAddDiscussionBoardItem(AddDiscussionBoardItemRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("AddDiscussionBoardItem", _args, callback, asyncState);
                return _result;
            }
            
            public AddDiscussionBoardItemResponse EndAddDiscussionBoardItem(System.IAsyncResult result) {
                object[] _args = new object[0];
                AddDiscussionBoardItemResponse _result = ((AddDiscussionBoardItemResponse)(base.EndInvoke("AddDiscussionBoardItem", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetVersionCollection(GetVersionCollectionRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetVersionCollection", _args, callback, asyncState);
                return _result;
            }
            
            public GetVersionCollectionResponse EndGetVersionCollection(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetVersionCollectionResponse _result = ((GetVersionCollectionResponse)(base.EndInvoke("GetVersionCollection", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginAddAttachment(AddAttachmentRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("AddAttachment", _args, callback, asyncState);
                return _result;
            }
            
            public AddAttachmentResponse EndAddAttachment(System.IAsyncResult result) {
                object[] _args = new object[0];
                AddAttachmentResponse _result = ((AddAttachmentResponse)(base.EndInvoke("AddAttachment", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetAttachmentCollection(GetAttachmentCollectionRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetAttachmentCollection", _args, callback, asyncState);
                return _result;
            }
            
            public GetAttachmentCollectionResponse EndGetAttachmentCollection(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetAttachmentCollectionResponse _result = ((GetAttachmentCollectionResponse)(base.EndInvoke("GetAttachmentCollection", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginDeleteAttachment(DeleteAttachmentRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("DeleteAttachment", _args, callback, asyncState);
                return _result;
            }
            
            public DeleteAttachmentResponse EndDeleteAttachment(System.IAsyncResult result) {
                object[] _args = new object[0];
                DeleteAttachmentResponse _result = ((DeleteAttachmentResponse)(base.EndInvoke("DeleteAttachment", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginCheckOutFile(CheckOutFileRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("CheckOutFile", _args, callback, asyncState);
                return _result;
            }
            
            public CheckOutFileResponse EndCheckOutFile(System.IAsyncResult result) {
                object[] _args = new object[0];
                CheckOutFileResponse _result = ((CheckOutFileResponse)(base.EndInvoke("CheckOutFile", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginUndoCheckOut(UndoCheckOutRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("UndoCheckOut", _args, callback, asyncState);
                return _result;
            }
            
            public UndoCheckOutResponse EndUndoCheckOut(System.IAsyncResult result) {
                object[] _args = new object[0];
                UndoCheckOutResponse _result = ((UndoCheckOutResponse)(base.EndInvoke("UndoCheckOut", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginCheckInFile(CheckInFileRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("CheckInFile", _args, callback, asyncState);
                return _result;
            }
            
            public CheckInFileResponse EndCheckInFile(System.IAsyncResult result) {
                object[] _args = new object[0];
                CheckInFileResponse _result = ((CheckInFileResponse)(base.EndInvoke("CheckInFile", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetListContentTypes(GetListContentTypesRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetListContentTypes", _args, callback, asyncState);
                return _result;
            }
            
            public GetListContentTypesResponse EndGetListContentTypes(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetListContentTypesResponse _result = ((GetListContentTypesResponse)(base.EndInvoke("GetListContentTypes", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginGetListContentType(GetListContentTypeRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("GetListContentType", _args, callback, asyncState);
                return _result;
            }
            
            public GetListContentTypeResponse EndGetListContentType(System.IAsyncResult result) {
                object[] _args = new object[0];
                GetListContentTypeResponse _result = ((GetListContentTypeResponse)(base.EndInvoke("GetListContentType", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginCreateContentType(CreateContentTypeRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("CreateContentType", _args, callback, asyncState);
                return _result;
            }
            
            public CreateContentTypeResponse EndCreateContentType(System.IAsyncResult result) {
                object[] _args = new object[0];
                CreateContentTypeResponse _result = ((CreateContentTypeResponse)(base.EndInvoke("CreateContentType", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginUpdateContentType(UpdateContentTypeRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("UpdateContentType", _args, callback, asyncState);
                return _result;
            }
            
            public UpdateContentTypeResponse EndUpdateContentType(System.IAsyncResult result) {
                object[] _args = new object[0];
                UpdateContentTypeResponse _result = ((UpdateContentTypeResponse)(base.EndInvoke("UpdateContentType", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginDeleteContentType(DeleteContentTypeRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("DeleteContentType", _args, callback, asyncState);
                return _result;
            }
            
            public DeleteContentTypeResponse EndDeleteContentType(System.IAsyncResult result) {
                object[] _args = new object[0];
                DeleteContentTypeResponse _result = ((DeleteContentTypeResponse)(base.EndInvoke("DeleteContentType", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginUpdateContentTypeXmlDocument(UpdateContentTypeXmlDocumentRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("UpdateContentTypeXmlDocument", _args, callback, asyncState);
                return _result;
            }
            
            public UpdateContentTypeXmlDocumentResponse EndUpdateContentTypeXmlDocument(System.IAsyncResult result) {
                object[] _args = new object[0];
                UpdateContentTypeXmlDocumentResponse _result = ((UpdateContentTypeXmlDocumentResponse)(base.EndInvoke("UpdateContentTypeXmlDocument", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginUpdateContentTypesXmlDocument(UpdateContentTypesXmlDocumentRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("UpdateContentTypesXmlDocument", _args, callback, asyncState);
                return _result;
            }
            
            public UpdateContentTypesXmlDocumentResponse EndUpdateContentTypesXmlDocument(System.IAsyncResult result) {
                object[] _args = new object[0];
                UpdateContentTypesXmlDocumentResponse _result = ((UpdateContentTypesXmlDocumentResponse)(base.EndInvoke("UpdateContentTypesXmlDocument", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginDeleteContentTypeXmlDocument(DeleteContentTypeXmlDocumentRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("DeleteContentTypeXmlDocument", _args, callback, asyncState);
                return _result;
            }
            
            public DeleteContentTypeXmlDocumentResponse EndDeleteContentTypeXmlDocument(System.IAsyncResult result) {
                object[] _args = new object[0];
                DeleteContentTypeXmlDocumentResponse _result = ((DeleteContentTypeXmlDocumentResponse)(base.EndInvoke("DeleteContentTypeXmlDocument", _args, result)));
                return _result;
            }
            
            public System.IAsyncResult BeginApplyContentTypeToList(ApplyContentTypeToListRequest request, System.AsyncCallback callback, object asyncState) {
                object[] _args = new object[1];
                _args[0] = request;
                System.IAsyncResult _result = base.BeginInvoke("ApplyContentTypeToList", _args, callback, asyncState);
                return _result;
            }
            
            public ApplyContentTypeToListResponse EndApplyContentTypeToList(System.IAsyncResult result) {
                object[] _args = new object[0];
                ApplyContentTypeToListResponse _result = ((ApplyContentTypeToListResponse)(base.EndInvoke("ApplyContentTypeToList", _args, result)));
                return _result;
            }
        }
    }
}
