<%@ WebService Language="C#" Class="Prirador.SharePoint.ADConfigFeature.SearchUsersService, Prirador.SharePoint.ADConfigFeature" %>
