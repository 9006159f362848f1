<%@ Page Language="C#" Inherits="Prirador.SharePoint.FileDownloader.FileDownloader, Prirador.SharePoint.FileDownloader" %>
<%@ Register TagPrefix="fd" TagName="BulkDownloaderControl" Src="/_controltemplates/Prirador.SharePoint.FileDownloader/BulkDownloaderControl.ascx" %>
<%-- Plainest form (?list={list id}&items=1,2&Source=<site url>): the control the code-behind names. --%>
<html>
<head><title>Download files</title></head>
<body>
<form id="aspnetForm" runat="server">
  <asp:ScriptManager ID="ScriptManager" runat="server" />
  <fd:BulkDownloaderControl ID="bulkDownloaderControl" runat="server" />
</form>
</body>
</html>
