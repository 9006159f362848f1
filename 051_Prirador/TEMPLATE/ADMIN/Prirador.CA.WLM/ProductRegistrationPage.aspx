<%@ Page Language="C#" MasterPageFile="PriradorWLM.master" Inherits="Prirador.CA.WLM.ProductRegistrationPage, Prirador.CA.WLM" %>
<%-- Plainest form: a product's licence per farm server; activate online or offline, or deactivate. --%>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <h2><asp:Label ID="lblProductName" runat="server" /></h2>
  <p><asp:Label ID="lblEnterpriseTitle" runat="server" Visible="false" Text="Enterprise license" />
     <asp:Label ID="lblEnterpriseWarning" runat="server" Visible="false" Text="This product does not support the enterprise license." /></p>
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
    <asp:Button ID="btnManualActivation" runat="server" Text="Activate offline" OnClick="btnActivateOffline_Click" />
  </div>
  <asp:Button ID="btnDeactivate" runat="server" Text="Deactivate" Visible="false" OnClick="btnDeactivate_Click" />
  <p><asp:Label ID="lblFullError" runat="server" /></p>
</asp:Content>
