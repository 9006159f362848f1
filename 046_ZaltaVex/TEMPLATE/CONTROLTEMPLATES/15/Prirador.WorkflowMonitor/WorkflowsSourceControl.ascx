<%@ Control Language="C#" Inherits="Prirador.SharePoint.WorkflowMonitor.WorkflowsSourceControl, Prirador.SharePoint.WorkflowMonitor" %>
<%-- Plainest form: the web and list the grid shows, and Search. --%>
<asp:DropDownList ID="ddlWebs" runat="server" /> <asp:DropDownList ID="ddlLists" runat="server" /> <asp:Button ID="btnSearch" Text="Search" runat="server" />
