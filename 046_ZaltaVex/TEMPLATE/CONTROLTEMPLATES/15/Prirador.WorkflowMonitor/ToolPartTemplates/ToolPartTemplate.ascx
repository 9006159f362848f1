<%@ Control Language="C#" Inherits="Prirador.SharePoint.WorkflowMonitor.ToolPartTemplate, Prirador.SharePoint.WorkflowMonitor" %>
<%-- Plainest form: the editor part's scope (site collection, site, list) and page size. --%>
<p><asp:Label ID="lblScope1" runat="server" /><br />
<asp:RadioButton ID="rbtnSiteColl" GroupName="Scope" runat="server" /><br />
<asp:RadioButton ID="rbtnSite" GroupName="Scope" runat="server" /><br />
<asp:RadioButton ID="rbtnList" GroupName="Scope" runat="server" /> <asp:DropDownList ID="ddlList" runat="server" /></p>
<p><asp:Label ID="lblPageSize" runat="server" /> <asp:TextBox ID="tbxPageSize" runat="server" /></p>
