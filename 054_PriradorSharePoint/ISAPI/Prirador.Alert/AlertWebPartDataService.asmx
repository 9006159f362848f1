<%@ WebService Language="C#" Class="Prirador.SharePoint.AlertWebPart.Services.AlertWebPartDataService, Prirador.SharePoint.AlertWebPart" %>
