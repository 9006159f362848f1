<%@ Page Language="C#" Inherits="Prirador.SharePoint.FileDeleter.Deleter, Prirador.SharePoint.FileDeleter" %>
<%-- Plainest form: the folder's breadcrumb and the tree control the code-behind adds (?list=&items=1|2&Source=&listView=). --%>
<html>
<head><title>Prirador Bulk File Delete</title></head>
<body>
<form id="aspnetForm" runat="server">
  <p><%= GetFolderBreadcrumbsHtml() %></p>
  <asp:PlaceHolder ID="phTreeContol" runat="server" />
</form>
</body>
</html>
