<%@ Page Language="C#" Inherits="Prirador.CA.WLM.ContactInfoPage, Prirador.CA.WLM" %>
<%-- Plainest form: the farm's contact for Prirador products (opened in a frame by the products list). --%>
<html>
<head><title>Contact info</title></head>
<body>
<form id="aspnetForm" runat="server">
  <p><asp:Label ID="lblTitle" runat="server" /></p>
  <p><asp:Label ID="lblName" runat="server" AssociatedControlID="txbName" /> <asp:TextBox ID="txbName" runat="server" />
     <asp:RequiredFieldValidator ID="valNameEmpty" runat="server" ControlToValidate="txbName" Text="*" /></p>
  <p><asp:Label ID="lblOrg" runat="server" AssociatedControlID="txbOrg" /> <asp:TextBox ID="txbOrg" runat="server" /></p>
  <p><asp:Label ID="lblEmail" runat="server" AssociatedControlID="txbEmail" /> <asp:TextBox ID="txbEmail" runat="server" />
     <asp:RequiredFieldValidator ID="valEmailEmpty" runat="server" ControlToValidate="txbEmail" Text="*" />
     <asp:RegularExpressionValidator ID="regexEmailValid" runat="server" ControlToValidate="txbEmail" ValidationExpression="[^@\s]+@[^@\s]+" Text="*" /></p>
  <asp:Button ID="btnSave" runat="server" />
</form>
</body>
</html>
