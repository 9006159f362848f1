<%@ WebHandler Language="C#" Class="Prirador.SharePoint.FileUploaderWeb.UploadPoint, Prirador.SharePoint.FileUploaderWeb" %>
