<%@ WebHandler Language="C#" Class="Prirador.SharePoint.PasswordResetWebpart.GetCaptcha, Prirador.PasswordResetWebpart" %>
