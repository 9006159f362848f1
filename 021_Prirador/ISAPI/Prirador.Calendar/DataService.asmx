<%@ WebService Language="C#" Class="Prirador.SharePoint.Calendar.DataSources.DataService, Prirador.SharePoint.Calendar" %>
