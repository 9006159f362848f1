<%-- Stand-in for SharePoint's own ToolBarButton.ascx: the stand-in ToolBarButton class (stubs/SharePoint) renders its link itself. --%>
<%@ Control Language="C#" Inherits="Microsoft.SharePoint.WebControls.ToolBarButton, Microsoft.SharePoint" %>
