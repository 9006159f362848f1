<%@ Control Language="C#" Inherits="Prirador.SharePoint.BulkEdit.AdvancedFilter.TaxonomyControl, Prirador.SharePoint.BulkEdit" %>
<%-- Plainest form: the code-behind adds the term picker itself. --%>
