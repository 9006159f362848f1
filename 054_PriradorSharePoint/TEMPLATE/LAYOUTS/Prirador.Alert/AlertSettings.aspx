<%@ Page Language="C#" Inherits="Prirador.SharePoint.Alert.AlertSettings, Prirador.SharePoint.AlertWebPart" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<html><head><title>Prirador Alerts: Active Directory account</title></head>
<body><form id="form1" runat="server">
<h2>Prirador Alerts: Active Directory account</h2>
<table>
  <tr><td>Domain</td><td><SharePoint:InputFormTextBox ID="uxADDomain" runat="server" /></td></tr>
  <tr><td>User</td><td><SharePoint:InputFormTextBox ID="uxADUser" runat="server" /></td></tr>
  <tr><td>Password</td><td><SharePoint:InputFormTextBox ID="uxADPassword" runat="server" TextMode="Password" /></td></tr>
</table>
<asp:Button ID="btnSubmit" runat="server" Text="OK" OnClick="BtnSubmit_Click" /> <asp:Button ID="btnCancel" runat="server" Text="Cancel" OnClick="BtnCancel_Click" />
</form></body></html>
