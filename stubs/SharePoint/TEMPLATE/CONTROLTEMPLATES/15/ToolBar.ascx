<%-- Stand-in for SharePoint's own ToolBar.ascx: the stand-in ToolBar class (stubs/SharePoint) renders its buttons itself. --%>
<%@ Control Language="C#" Inherits="Microsoft.SharePoint.WebControls.ToolBar, Microsoft.SharePoint" %>
