<%@ Page Language="C#" Inherits="Prirador.SharePoint.FileCopyMove.AdvancedFilter.Service.FastSearchService, Prirador.SharePoint.FileCopyMove" %>
