<%@ Page Language="C#" AutoEventWireup="true" Inherits="Prirador.SharePoint.Cross_SiteLookupSelector.SelectorUtilityService, Prirador.SharePoint.Cross_SiteLookupSelector" %>
