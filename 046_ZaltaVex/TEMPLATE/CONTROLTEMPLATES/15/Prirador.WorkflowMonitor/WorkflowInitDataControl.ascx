<%@ Control Language="C#" Inherits="Prirador.SharePoint.WorkflowMonitor.WorkflowInitDataControl, Prirador.SharePoint.WorkflowMonitor" %>
<%-- Plainest form: a 2013 workflow's init form fields (name, type, value). --%>
<asp:PlaceHolder ID="phContent" runat="server">
<table><tr><th><asp:Label ID="lblFieldNameHeader" runat="server" /></th><th><asp:Label ID="lblTypeHeader" runat="server" /></th><th><asp:Label ID="lblValueHeader" runat="server" /></th></tr>
<asp:ListView ID="lvFields" runat="server">
  <LayoutTemplate><asp:PlaceHolder ID="itemPlaceholder" runat="server" /></LayoutTemplate>
  <ItemTemplate><tr><td><asp:Label ID="lblFieldName" Text='<%# Eval("Name") %>' runat="server" /></td><td><asp:Label ID="lblType" Text='<%# Eval("Type") %>' runat="server" /></td><td><asp:TextBox ID="txbValue" runat="server" /></td></tr></ItemTemplate>
</asp:ListView>
</table>
</asp:PlaceHolder>
