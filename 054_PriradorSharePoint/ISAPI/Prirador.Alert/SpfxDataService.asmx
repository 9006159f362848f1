<%@ WebService Language="C#" Class="Prirador.SharePoint.AlertWebPart.Services.SpfxDataService, Prirador.SharePoint.AlertWebPart" %>
