<%@ Page Language="C#" Inherits="Prirador.SharePoint.ADConfigFeature.ADImage, Prirador.SharePoint.ADConfigFeature" %>
