<%@ Page Language="C#" Inherits="Prirador.RelatedItems.AddForm, Prirador.RelatedItems" %>
<%-- Plainest form: the dialog's styles (v4Css) and the child list's form web part the code-behind adds
     (?list=&ContentTypeId=&Mode=&ID=&ParentFld=&ParentId=). --%>
<html>
<head runat="server"><asp:PlaceHolder ID="v4Css" runat="server" /></head>
<body>
<form id="aspnetForm" runat="server">
  <table><tr><td id="tdMain" runat="server"><asp:PlaceHolder ID="PlHolder" runat="server" /></td></tr></table>
</form>
</body>
</html>
