<%@ Page Language="C#" Inherits="Prirador.CA.WLM.PriradorProductsList, Prirador.CA.WLM" %>
<%-- Plainest form: the installed Prirador products (each opens its registration page) and the farm's contact. --%>
<html>
<head><title>Prirador Web License Manager</title></head>
<body>
<form id="aspnetForm" runat="server">
  <h2><asp:Label ID="lblVersion" runat="server" /> <asp:Label ID="lblWLMUpdate" runat="server" /></h2>
  <div id="PriradorStatusBar"></div>
  <asp:Panel ID="pnContent" runat="server">
    <asp:ListView ID="lvProducts" runat="server">
      <LayoutTemplate><table><tr><th>Product</th><th>Version</th><th></th></tr><tr runat="server" id="itemPlaceholder" /></table></LayoutTemplate>
      <ItemTemplate><tr><td><asp:LinkButton ID="lbtnProduct" runat="server" Text='<%# Eval("Name") %>' CommandArgument='<%# Eval("SolutionName") %>' OnCommand="lbtnProduct_Command" /></td><td><%# Eval("Version") %></td><td><%# Eval("UpdateString") %></td></tr></ItemTemplate>
      <EmptyDataTemplate><p>No Prirador products are installed.</p></EmptyDataTemplate>
    </asp:ListView>
    <p>Contact: <asp:Label ID="lblName" runat="server" />, <asp:Label ID="lblOrg" runat="server" />, <asp:Label ID="lblEmail" runat="server" /> (<a href="ContactInfo.aspx">change</a>)</p>
  </asp:Panel>
</form>
</body>
</html>
