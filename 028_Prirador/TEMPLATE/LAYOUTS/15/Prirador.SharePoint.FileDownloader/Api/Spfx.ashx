<%@ WebHandler Language="C#" Class="Prirador.SharePoint.FileDownloader.Api.Spfx, Prirador.SharePoint.FileDownloader" %>
