<%@ Control Language="C#" Inherits="Prirador.SharePoint.FileCopyMove.AdvancedFilter.TaxonomyControl, Prirador.SharePoint.FileCopyMove" %>
<%-- Plainest form: the code-behind adds the term picker itself. --%>
