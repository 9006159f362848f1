<%@ WebHandler Language="C#" Class="Prirador.SharePoint.FileDownloader.Api.Attachments, Prirador.SharePoint.FileDownloader" %>
