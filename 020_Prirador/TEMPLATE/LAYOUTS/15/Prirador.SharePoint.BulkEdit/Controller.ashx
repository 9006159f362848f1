<%@ WebHandler Language="C#" Class="Prirador.SharePoint.BulkEdit.AdvancedFilter.Service.FastSearchService, Prirador.SharePoint.BulkEdit" %>
