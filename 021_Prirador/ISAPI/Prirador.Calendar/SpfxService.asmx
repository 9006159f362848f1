<%@ WebService Language="C#" Class="Prirador.SharePoint.Calendar.DataSources.SpfxService, Prirador.SharePoint.Calendar" %>
