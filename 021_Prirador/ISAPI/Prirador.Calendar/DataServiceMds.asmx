<%@ WebService Language="C#" Class="Prirador.SharePoint.Calendar.DataSources.DataServiceMds, Prirador.SharePoint.Calendar" %>
