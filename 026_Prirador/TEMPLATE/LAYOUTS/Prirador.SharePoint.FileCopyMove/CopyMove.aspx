<%@ Page Language="C#" Inherits="Prirador.SharePoint.FileCopyMove.CopyMove, Prirador.SharePoint.FileCopyMove" %>
<%-- Plainest form: the tree control for ?List=&items=1|2|3&Source= in a dialog. --%>
<html>
<head><title><asp:Literal ID="ltPageTitle" runat="server" /></title></head>
<body>
<form id="aspnetForm" runat="server">
  <asp:ScriptManager ID="ScriptManager" runat="server" />
  <asp:PlaceHolder ID="phTreeContol" runat="server" />
</form>
</body>
</html>
