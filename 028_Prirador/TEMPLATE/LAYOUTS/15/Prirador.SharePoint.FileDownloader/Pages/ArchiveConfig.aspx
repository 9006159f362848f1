<%@ Page Language="C#" Inherits="Prirador.SharePoint.FileDownloader.Pages.ArchiveConfig, Prirador.SharePoint.FileDownloader" %>
<%-- Plainest form: the archive options' labels the code-behind names (the client script fills in the rest). --%>
<html>
<head><title>Archive options</title></head>
<body>
<form id="aspnetForm" runat="server">
  <h2><asp:Literal ID="ltOptionsPageTitleInTitleArea1" runat="server" /></h2>
  <h3><asp:Literal ID="ltOptionsPageTitleInTitleArea2" runat="server" /></h3>
  <p><asp:Literal ID="ltArchiveName" runat="server" /></p>
  <p><asp:Literal ID="lTKeepFolderStructure" runat="server" /></p>
  <p><asp:Literal ID="ltChekout" runat="server" /></p>
  <p><asp:Literal ID="ltButtonApply" runat="server" /></p>
</form>
</body>
</html>
