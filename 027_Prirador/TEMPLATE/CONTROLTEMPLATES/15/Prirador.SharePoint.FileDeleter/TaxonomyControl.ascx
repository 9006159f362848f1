<%@ Control Language="C#" Inherits="Prirador.SharePoint.FileDeleter.AdvancedFilter.TaxonomyControl, Prirador.SharePoint.FileDeleter" %>
<%-- Plainest form: the control builds its term picker in code. --%>
