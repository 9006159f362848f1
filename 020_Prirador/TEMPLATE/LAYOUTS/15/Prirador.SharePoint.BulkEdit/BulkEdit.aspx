<%@ Page Language="C#" Inherits="Prirador.SharePoint.BulkEdit.BulkEdit, Prirador.SharePoint.BulkEdit" %>
<%-- Plainest form: BulkEdit puts BulkEditUI.ascx (for ?List=&items=1|2&Source=) into pnlMain. --%>
<html>
<head><title>Bulk Edit</title></head>
<body>
<form id="aspnetForm" runat="server">
  <asp:ScriptManager ID="ScriptManager" runat="server" />
  <asp:PlaceHolder ID="phLicense1" runat="server" />
  <asp:Panel ID="pnlMain" runat="server" />
</form>
</body>
</html>
