<%@ WebService Language="C#" Class="Prirador.SharePoint.Calendar.SPListFieldsService, Prirador.SharePoint.Calendar" %>
