<%@ WebService Language="C#" Class="Prirador.SharePoint.Tabs.TabsService, Prirador.SharePoint.Tabs" %>
