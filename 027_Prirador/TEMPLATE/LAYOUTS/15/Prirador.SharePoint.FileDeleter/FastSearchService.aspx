<%@ Page Language="C#" Inherits="Prirador.SharePoint.FileDeleter.AdvancedFilter.Service.FastSearchService, Prirador.SharePoint.FileDeleter" %>
