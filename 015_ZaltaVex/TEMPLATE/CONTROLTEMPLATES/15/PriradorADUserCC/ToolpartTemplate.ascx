<%@ Control Language="C#" Inherits="Prirador.SharePoint.ADUserCreateClone.ToolpartTemplate, Prirador.SharePoint.ADUserCreateClone" %>
<fieldset><legend><asp:Literal ID="ltADConnectionLegend" runat="server" /></legend>
<div><asp:Literal ID="ltDomainName" runat="server" /> <asp:TextBox ID="tbDomainName" runat="server" /></div>
<div><asp:Literal ID="ltUserName" runat="server" /> <asp:TextBox ID="tbUserName" runat="server" /></div>
<div><asp:Literal ID="ltPassword" runat="server" /> <asp:TextBox ID="tbPassword" runat="server" TextMode="Password" /></div>
</fieldset>
<div><asp:Literal ID="ltAllowedUserGroups" runat="server" /> <asp:CheckBoxList ID="cblAllowedUserGroups" runat="server" /></div>
<div><asp:Literal ID="ltUserPasswordSettingsTitle" runat="server" />
<asp:CheckBox ID="cbEnableUserAutomatically" runat="server" /> <asp:CheckBox ID="cbRequirePasswordChangeOnNextLogon" runat="server" /> <asp:CheckBox ID="cbPasswordNeverExpires" runat="server" /></div>
<div><asp:Literal ID="ltCloningSectionTitle" runat="server" /> <asp:CheckBox ID="cbAllowUserClone" runat="server" />
<asp:Literal ID="ltSelectUsersForCloning" runat="server" /> <asp:ListBox ID="lbUsersForCloning" runat="server" SelectionMode="Multiple" />
<asp:Literal ID="ltADFieldsForCloning" runat="server" /> <asp:TextBox ID="lbADFieldsForCloning" runat="server" TextMode="MultiLine" /></div>
<div><asp:Literal ID="ltLocalization" runat="server" /> <asp:DropDownList ID="ddlLocalization" runat="server" /></div>
<div><asp:Literal ID="ltADUserGroupsTitle" runat="server" /> <asp:CheckBox ID="cbAllowAddToADUserGroups" runat="server" />
<asp:Literal ID="ltAvailableADUserGroups" runat="server" /> <asp:CheckBoxList ID="cblAvailableADUserGroups" runat="server" /></div>
<div><asp:Literal ID="ltADSecurityGroupsTitle" runat="server" /> <asp:CheckBox ID="cbAllowAddUsersToSecurityGroups" runat="server" />
<asp:Literal ID="ltAvailableSecurityGroups" runat="server" /> <asp:CheckBoxList ID="cblAvailableSecurityGroups" runat="server" /></div>
<div><asp:Literal ID="ltSPUserGroupsTitle" runat="server" /> <asp:CheckBox ID="cbAllowAddToSPGroup" runat="server" />
<asp:Literal ID="ltAvailableSPGroups" runat="server" /> <asp:CheckBoxList ID="cblAvailableSPGroups" runat="server" /></div>
<div><asp:Literal ID="ltPriradorIntegration" runat="server" /> <asp:CheckBox ID="cbEditAfterCreate" runat="server" />
<asp:Literal ID="ltFieldsetName" runat="server" /> <asp:DropDownList ID="ddlFieldsets" runat="server" /></div>
<div><asp:CheckBox ID="cbSendEmailAfterCreating" runat="server" /> <asp:Literal ID="ltEmailText" runat="server" /> <asp:TextBox ID="tbEmailText" runat="server" TextMode="MultiLine" /></div>
