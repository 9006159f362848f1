<%@ WebHandler Language="C#" Class="Prirador.SharePoint.FileUploaderWeb.UploadUtility, Prirador.SharePoint.FileUploaderWeb" %>
