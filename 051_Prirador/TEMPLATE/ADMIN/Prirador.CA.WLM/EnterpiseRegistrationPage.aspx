<%@ Page Language="C#" Inherits="Prirador.CA.WLM.EnterpiseRegistrationPage, Prirador.CA.WLM" %>
<%-- Plainest form: the ONE (enterprise) licence per farm server, with its subscription key. --%>
<html>
<head><title>Enterprise registration</title></head>
<body>
<form id="aspnetForm" runat="server">
  <h2><asp:Label ID="lblProductName" runat="server" /></h2>
  <div id="PriradorStatusBar"></div>
  <asp:RadioButtonList ID="rbtnlServers" runat="server" AutoPostBack="true" OnSelectedIndexChanged="rbtnlServers_SelectedIndexChanged" />
  <p>Status: <asp:Label ID="lbLicStatus" runat="server" /></p>
  <p><asp:Label ID="lbRegHint" runat="server" /></p>
  <p>Serial number: <asp:TextBox ID="tbxSerialKey" runat="server" /><asp:Label ID="lbSerialNumber" runat="server" Visible="false" /></p>
  <asp:Button ID="btnActivate" runat="server" Text="Activate online" OnClick="btnActivate_Click" />
  <asp:LinkButton ID="lbShowOffline" runat="server" OnClientClick="PriradorRegister.showOfflineForm(this); return false;" />
  <div id="PriradorOfflineForm" style="display:none">
    <p>Machine code: <asp:Label ID="lbServerCode" runat="server" /></p>
    <p>Activation code: <asp:TextBox ID="tbxActivationCode" runat="server" /><asp:CustomValidator ID="cvActivationCode" runat="server" /></p>
    <p>Subscription key: <asp:TextBox ID="tbxSubscriptionKey" runat="server" /></p>
    <asp:Button ID="btnManualActivation" runat="server" Text="Activate offline" OnClick="btnActivateOffline_Click" />
  </div>
  <asp:Button ID="btnDeactivate" runat="server" Text="Deactivate" Visible="false" OnClick="btnDeactivate_Click" />
  <p><asp:Label ID="lblFullError" runat="server" /></p>
</form>
</body>
</html>
