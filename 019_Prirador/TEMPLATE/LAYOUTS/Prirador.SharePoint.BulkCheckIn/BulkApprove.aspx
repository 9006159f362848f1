<%@ Page Language="C#" Inherits="Prirador.SharePoint.BulkCheckIn.BulkApprove, Prirador.SharePoint.BulkCheckIn" %>
<%@ Register TagPrefix="bc" TagName="BulkApproveControl" Src="~/_controltemplates/Prirador.SharePoint.BulkCheckIn/BulkApproveControl.ascx" %>
<%-- Plainest form: the folder's breadcrumb and the approval control for the list's items (?List=&Source=&items=). --%>
<html>
<head><title>Bulk Approve</title></head>
<body>
<form id="aspnetForm" runat="server">
  <p><%= GetFolderBreadcrumbsHtml() %></p>
  <asp:PlaceHolder ID="phLicense" runat="server" />
  <bc:BulkApproveControl ID="bulkApproveControl" runat="server" />
</form>
</body>
</html>
