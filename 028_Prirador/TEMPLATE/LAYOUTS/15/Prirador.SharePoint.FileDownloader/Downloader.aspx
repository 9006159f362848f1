<%@ Page Language="C#" Inherits="Prirador.SharePoint.FileDownloader.Downloader, Prirador.SharePoint.FileDownloader" %>
