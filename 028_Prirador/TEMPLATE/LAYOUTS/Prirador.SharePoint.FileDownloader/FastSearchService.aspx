<%@ Page Language="C#" Inherits="Prirador.SharePoint.AdvancedFilter.Service.FastSearchService, Prirador.SharePoint.FileDownloader" %>
