<%@ Page Language="C#" Inherits="Prirador.RelatedItems.RelatedFieldList, Prirador.RelatedItems" %>
<%-- Plainest form: the related grid alone (?list=&fld=), for the dialog. --%>
<html>
<head runat="server"><asp:PlaceHolder ID="v4Css" runat="server" /></head>
<body>
<form id="aspnetForm" runat="server">
  <asp:ScriptManager ID="ScriptManager" runat="server" />
  <asp:PlaceHolder ID="sp2010" runat="server" />
  <div id="contentDiv" runat="server"></div>
</form>
</body>
</html>
