<%@ Page Language="C#" Inherits="Prirador.SharePoint.UserRedirect.Layouts.PriradorUserRedirect.EditSettings, Prirador.SharePoint.UserRedirect" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- Plainest form (?VRuleId=<rule id> edits that rule): the controls the code-behind names. --%>
<html>
<head><title>Redirect rule</title></head>
<body>
<form id="aspnetForm" runat="server">
  <div id="divLicCont" runat="server"></div>
  <table id="tblForm" runat="server">
    <tr><td><asp:Literal ID="ltSourceUrl" runat="server" Text="Source URL" /></td>
      <td><asp:TextBox ID="tbSourceUrl" runat="server" Width="400" /><asp:RequiredFieldValidator ID="rfvSourceUrl" runat="server" ControlToValidate="tbSourceUrl" Text="*" /></td></tr>
    <tr><td><asp:Literal ID="ltUsersToRedirect" runat="server" Text="Users to redirect" /></td>
      <td><SharePoint:PeopleEditor ID="peUsersToRedirect" runat="server" /><asp:CheckBox ID="cbAnonymousUser" runat="server" Text="Anonymous users" /></td></tr>
    <tr><td><asp:Literal ID="ltDestinationUrl" runat="server" Text="Destination URL" /></td>
      <td><asp:TextBox ID="tbDestinationUrl" runat="server" Width="400" /><asp:RequiredFieldValidator ID="rfvDestinationUrl" runat="server" ControlToValidate="tbDestinationUrl" Text="*" /></td></tr>
    <tr><td><asp:Literal ID="ltRedirectStartDate" runat="server" Text="Start" /></td><td><SharePoint:DateTimeControl ID="dtRedirectStartDate" runat="server" /></td></tr>
    <tr><td><asp:Literal ID="ltRedirectEndDate" runat="server" Text="End" /></td><td><SharePoint:DateTimeControl ID="dtRedirectEndDate" runat="server" /></td></tr>
    <tr><td></td><td><asp:CheckBox ID="cbRedirectEnabled" runat="server" Text="Enabled" /></td></tr>
    <tr><td></td><td><asp:Button ID="btnSave" runat="server" Text="Save" /> <asp:Button ID="btnCancel" runat="server" Text="Cancel" CausesValidation="false" /></td></tr>
  </table>
</form>
</body>
</html>
