<%@ WebHandler Language="C#" Class="Prirador.SharePoint.FileDownloader.Api.Download, Prirador.SharePoint.FileDownloader" %>
