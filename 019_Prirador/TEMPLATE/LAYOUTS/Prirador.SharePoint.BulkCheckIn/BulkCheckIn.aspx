<%@ Page Language="C#" Inherits="Prirador.SharePoint.BulkCheckIn.BulkCheckIn, Prirador.SharePoint.BulkCheckIn" %>
<%@ Register TagPrefix="bc" TagName="BulkCheckInControl" Src="~/_controltemplates/Prirador.SharePoint.BulkCheckIn/BulkCheckInControl.ascx" %>
<%-- Plainest form: the folder's breadcrumb and the check-in control for the list's files (?List=&Source=&items=). --%>
<html>
<head><title>Bulk Check In</title></head>
<body>
<form id="aspnetForm" runat="server">
  <p><%= GetFolderBreadcrumbsHtml() %></p>
  <asp:PlaceHolder ID="phLicense" runat="server" />
  <bc:BulkCheckInControl ID="bulkCheckInControl" runat="server" />
</form>
</body>
</html>
