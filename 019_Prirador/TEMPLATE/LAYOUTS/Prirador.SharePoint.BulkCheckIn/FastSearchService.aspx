<%@ Page Language="C#" Inherits="Prirador.SharePoint.BulkCheckIn.AdvancedFilter.FastSearchService, Prirador.SharePoint.BulkCheckIn" %>
