<%@ Control Language="C#" Inherits="Prirador.SharePoint.Alert.Templates.AlertSettingsToolPartTemplate, Prirador.SharePoint.AlertWebPart" %>
<div><asp:Literal ID="ltrSelectLocalization" runat="server" /> <asp:DropDownList ID="ddLocalization" runat="server" /></div>
<div><asp:CheckBox ID="cbShowAllAlerts" runat="server" Text=" Show all alerts" /></div>
<div><asp:Literal ID="ltrSelectGroupsForEditing" runat="server" /> <asp:CheckBoxList ID="cblSiteGroups" runat="server" /> <asp:Literal ID="ltrSelectGroupsAdd" runat="server" /></div>
<fieldset><legend id="lgdDSList" runat="server"></legend>
  <asp:DataGrid ID="grdSources" runat="server" AutoGenerateColumns="false" DataKeyField="ID">
    <Columns>
      <asp:TemplateColumn><ItemTemplate><%# GetDGItemTitle((string)Eval("Name"), (string)Eval("Type")) %></ItemTemplate></asp:TemplateColumn>
      <asp:TemplateColumn><ItemTemplate><asp:LinkButton ID="lbEdit" runat="server" CommandName="Edit" CausesValidation="false" /> <asp:LinkButton ID="lbDelete" runat="server" CommandName="Delete" CausesValidation="false" /></ItemTemplate></asp:TemplateColumn>
    </Columns>
  </asp:DataGrid>
  <asp:LinkButton ID="lbCreateNewDS" runat="server" CausesValidation="false" />
</fieldset>
<asp:Panel ID="panSettingsConfig" runat="server"><fieldset><legend id="lgdDGSettings" runat="server"></legend>
  <asp:Literal ID="ltrCreateEditMessage" runat="server" /><br />
  <asp:Literal ID="ltrSettingsName" runat="server" /> <asp:TextBox ID="txtSettingsName" runat="server" />
  <asp:RequiredFieldValidator ID="rf1" runat="server" ControlToValidate="txtSettingsName" ValidationGroup="prirador_alerts" Text="*" />
  <asp:Panel ID="panSettingsType" runat="server"><asp:RadioButtonList ID="rbSettingsType" runat="server" AutoPostBack="true" /></asp:Panel>
  <asp:Panel ID="panSmtpSettings" runat="server">
    <asp:CheckBox ID="cbUseStandard" runat="server" AutoPostBack="true" /><br />
    <asp:Literal ID="ltrSmtpServer" runat="server" /> <asp:TextBox ID="txtSmtpServer" runat="server" /><br />
    <asp:Literal ID="ltrSmtpPort" runat="server" /> <asp:TextBox ID="txtSmtpPort" runat="server" Columns="5" />
    <asp:RequiredFieldValidator ID="rfPort" runat="server" ControlToValidate="txtSmtpPort" ValidationGroup="prirador_alerts" Text="*" />
    <asp:CompareValidator ID="cvPort" runat="server" ControlToValidate="txtSmtpPort" Operator="DataTypeCheck" Type="Integer" ValidationGroup="prirador_alerts" Text="*" /><br />
    <asp:Literal ID="ltrFromEmail" runat="server" /> <asp:TextBox ID="txtFromEmail" runat="server" />
    <asp:RegularExpressionValidator ID="rvEmail" runat="server" ControlToValidate="txtFromEmail" ValidationExpression="\S+@\S+" ValidationGroup="prirador_alerts" Text="*" /><br />
    <asp:CheckBox ID="cbUseSsl" runat="server" /> <asp:CheckBox ID="cbUseCred" runat="server" /><br />
    <asp:Literal ID="ltrCredUser" runat="server" /> <asp:TextBox ID="txtCredUser" runat="server" />
    <asp:Literal ID="ltrCredPass" runat="server" /> <asp:TextBox ID="txtCredPass" runat="server" TextMode="Password" /><br />
    <asp:Literal ID="ltrTestYourSettings" runat="server" /> <asp:TextBox ID="txtTestTo" runat="server" /> <asp:Button ID="btnTestLetter" runat="server" CausesValidation="false" /> <asp:Label ID="lblResult" runat="server" />
  </asp:Panel>
  <asp:Panel ID="panSmsSettings" runat="server">
    <asp:Literal ID="ltrSmsHost" runat="server" /> <asp:TextBox ID="txtSmsHost" runat="server" /><asp:RequiredFieldValidator ID="rfSmsHost" runat="server" ControlToValidate="txtSmsHost" ValidationGroup="prirador_alerts" Text="*" /><br />
    <asp:Literal ID="ltrSmsPort" runat="server" /> <asp:TextBox ID="txtSmsPort" runat="server" Columns="5" /><asp:RequiredFieldValidator ID="rfSmsPort" runat="server" ControlToValidate="txtSmsPort" ValidationGroup="prirador_alerts" Text="*" />
    <asp:CompareValidator ID="cvSmsPort" runat="server" ControlToValidate="txtSmsPort" Operator="DataTypeCheck" Type="Integer" ValidationGroup="prirador_alerts" Text="*" /><br />
    <asp:Literal ID="ltrFromSms" runat="server" /> <asp:TextBox ID="txtFromSms" runat="server" /><asp:RequiredFieldValidator ID="rfFromSms" runat="server" ControlToValidate="txtFromSms" ValidationGroup="prirador_alerts" Text="*" /><br />
    <asp:Literal ID="ltrAddressRange" runat="server" /> <asp:TextBox ID="txtAddressRange" runat="server" /><br />
    <asp:Literal ID="ltrSmsLogin" runat="server" /> <asp:TextBox ID="txtSmsLogin" runat="server" />
    <asp:Literal ID="ltrSmsPassword" runat="server" /> <asp:TextBox ID="txtSmsPassword" runat="server" TextMode="Password" />
  </asp:Panel>
  <asp:Panel ID="panClickatellSettings" runat="server">
    <asp:Literal ID="ltrApiId" runat="server" /> <asp:TextBox ID="txtApiId" runat="server" /><asp:RequiredFieldValidator ID="rfApiId" runat="server" ControlToValidate="txtApiId" ValidationGroup="prirador_alerts" Text="*" /><br />
    <asp:Literal ID="ltrUserClickatell" runat="server" /> <asp:TextBox ID="txtUserClickatell" runat="server" /><asp:RequiredFieldValidator ID="rfUserClickatell" runat="server" ControlToValidate="txtUserClickatell" ValidationGroup="prirador_alerts" Text="*" /><br />
    <asp:Literal ID="ltrPasswordClickatell" runat="server" /> <asp:TextBox ID="txtPasswordClickatell" runat="server" TextMode="Password" /><br />
    <asp:Literal ID="ltrFromClick" runat="server" /> <asp:TextBox ID="txtFromClick" runat="server" />
  </asp:Panel>
  <asp:Panel ID="panOmsSettings" runat="server">
    <asp:Literal ID="ltrOmsServiceUrl" runat="server" /> <asp:TextBox ID="txtOmsServiceUrl" runat="server" /><asp:RequiredFieldValidator ID="rfOmsServiceUrl" runat="server" ControlToValidate="txtOmsServiceUrl" ValidationGroup="prirador_alerts" Text="*" /> <asp:Literal ID="ltrOmsServiceHelp" runat="server" /><br />
    <asp:Literal ID="ltrUserOms" runat="server" /> <asp:TextBox ID="txtUserOms" runat="server" /><asp:RequiredFieldValidator ID="rfUserOms" runat="server" ControlToValidate="txtUserOms" ValidationGroup="prirador_alerts" Text="*" /><br />
    <asp:Literal ID="ltrPasswordOms" runat="server" /> <asp:TextBox ID="txtPasswordOms" runat="server" TextMode="Password" />
  </asp:Panel>
  <asp:Panel ID="panXmppSettings" runat="server">
    <asp:Literal ID="ltrXmppServerHost" runat="server" /> <asp:TextBox ID="txtXmppServerHost" runat="server" /><asp:RequiredFieldValidator ID="rfXmppServerHost" runat="server" ControlToValidate="txtXmppServerHost" ValidationGroup="prirador_alerts" Text="*" /><br />
    <asp:Literal ID="ltrXmppServerPort" runat="server" /> <asp:TextBox ID="txtXmppServerPort" runat="server" Columns="5" /><asp:RequiredFieldValidator ID="rfXmppServerPort" runat="server" ControlToValidate="txtXmppServerPort" ValidationGroup="prirador_alerts" Text="*" />
    <asp:CompareValidator ID="cvXmppServerPort" runat="server" ControlToValidate="txtXmppServerPort" Operator="DataTypeCheck" Type="Integer" ValidationGroup="prirador_alerts" Text="*" /><br />
    <asp:Literal ID="ltrXmppUser" runat="server" /> <asp:TextBox ID="txtXmppUser" runat="server" /><asp:RequiredFieldValidator ID="rfXmppUser" runat="server" ControlToValidate="txtXmppUser" ValidationGroup="prirador_alerts" Text="*" />
    <asp:Literal ID="ltrXmppPass" runat="server" /> <asp:TextBox ID="txtXmppPass" runat="server" TextMode="Password" />
  </asp:Panel>
  <asp:Button ID="btnSave" runat="server" ValidationGroup="prirador_alerts" /> <asp:Button ID="btnClose" runat="server" CausesValidation="false" />
</fieldset></asp:Panel>
