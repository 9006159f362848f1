<%@ WebService Language="C#" Class="Prirador.SharePoint.FormExtender.VFEAutocomplete, Prirador.SharePoint.FormExtender" %>
