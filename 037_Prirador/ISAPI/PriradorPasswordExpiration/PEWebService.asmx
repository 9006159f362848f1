<%@ WebService Language="C#" Class="Prirador.SharePoint.PasswordExpiration.PasswordExpirationService, Prirador.SharePoint.PasswordExpiration" %>
