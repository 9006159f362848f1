<%@ Page Language="C#" Inherits="Prirador.SharePoint.FileUploaderWeb.Layouts.Prirador.SharePoint.FileUploaderWeb.Upload, Prirador.SharePoint.FileUploaderWeb" %>
<%-- Plainest form: ?List={list id}[&ID={item id, for attachments or a folder}][&RootFolder=][&Source=]; the licence banner
     goes into phInnerControl, the Silverlight uploader (029's XAP) into silverlightHost. --%>
<html>
<head><title><%= GetPageTitle() %></title></head>
<body>
<form id="aspnetForm" runat="server">
  <h2><%= GetPageTitle() %>: <%= HttpUtility.HtmlEncode(ListTitle) %></h2>
  <div><%= GetFolderBreadcrumbsHtml() %></div>
  <asp:PlaceHolder ID="phInnerControl" runat="server" />
  <div id="silverlightHost" runat="server" style="width:100%;height:100%"></div>
</form>
</body>
</html>
