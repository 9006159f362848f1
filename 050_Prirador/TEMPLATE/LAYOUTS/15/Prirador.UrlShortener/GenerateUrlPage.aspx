<%@ Page Language="C#" Inherits="Prirador.UrlShortener.Pages.GenerateUrlPage, Prirador.UrlShortener" %>
<%-- Plainest form: ?PriradorUrl=<page> or ?List=<list id>&ItemId=<item id>; the controls the code-behind names. --%>
<html>
<head><title>Short URL</title></head>
<body>
<form id="aspnetForm" runat="server">
  <asp:PlaceHolder ID="phLicense" runat="server" />
  <asp:PlaceHolder ID="phContent" runat="server">
    <p>Short URL: <asp:Label ID="lblShortUrl" runat="server" /></p>
    <p>Long URL: <asp:HyperLink ID="hlLongUrl" runat="server" /></p>
    <asp:Panel ID="formsPanel" runat="server">
      <p><asp:DropDownList ID="ddlForms" runat="server" onchange="document.getElementById('txbLongUrl').value = this.value;" /></p>
    </asp:Panel>
    <p>Long URL: <asp:TextBox ID="txbLongUrl" runat="server" ClientIDMode="Static" Width="400" />
      <asp:Label ID="lblErrorUrl" runat="server" Visible="false" ForeColor="Red" Text="Enter a valid URL (http://, https://, ftp:// or mailto://)." /></p>
    <p>Short name: <asp:TextBox ID="txbShortUrl" runat="server" />
      <asp:Label ID="lblExisting" runat="server" Visible="false" ForeColor="Red" Text="This name is not valid or is already in use." /></p>
    <asp:Button ID="btnOk" runat="server" Text="OK" />
  </asp:PlaceHolder>
</form>
</body>
</html>
