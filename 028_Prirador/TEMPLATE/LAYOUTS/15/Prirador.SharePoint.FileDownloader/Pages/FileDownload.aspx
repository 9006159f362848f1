<%@ Page Language="C#" Inherits="Prirador.SharePoint.FileDownloader.Pages.FileDownload, Prirador.SharePoint.FileDownloader" %>
<%-- Plainest form (?List={list id}&View=&items=&Source=): the controls the code-behind names. --%>
<html>
<head><title><asp:Literal ID="ltPageTitle" runat="server" /></title></head>
<body>
<form id="aspnetForm" runat="server">
  <h2><asp:Literal ID="ltPageTitleInTitleArea" runat="server" /></h2>
  <asp:PlaceHolder ID="phLicense" runat="server" />
  <asp:PlaceHolder ID="phContent" runat="server" />
</form>
</body>
</html>
