<%@ Control Language="C#" Inherits="Prirador.SharePoint.PasswordResetWebpart.RessSettingsToolPartTemplate, Prirador.PasswordResetWebpart" %>
<%-- Plainest form: the controls RessSettingsToolPartTemplate.ascx.designer.cs declares, in its order; the panels hold their sections. --%>
<asp:Literal ID="ltrAuthMode" runat="server" />
<asp:RadioButtonList ID="rbAuthList" runat="server" AutoPostBack="true" /><br />
<asp:Literal ID="ltrSecurityMode" runat="server" />
<asp:RadioButtonList ID="rbSecurityList" runat="server" AutoPostBack="true" /><br />
<asp:CheckBox ID="cbConfirmMail" runat="server" /><br />
<asp:Panel ID="panAdLogin" runat="server">
<legend id="lgdAdLogin" runat="server"></legend>
<asp:Literal ID="ltrAdLogin" runat="server" />
<asp:Literal ID="ltrDomainName" runat="server" />
<asp:TextBox ID="txtDomainName" runat="server" /><br />
<asp:Literal ID="ltrUserName" runat="server" />
<asp:TextBox ID="txtUserName" runat="server" /><br />
<asp:Literal ID="ltrPassword" runat="server" />
<asp:TextBox ID="txtPassword" runat="server" TextMode="Password" /><br />
<asp:Literal ID="ltrAllowResetUsersFromOUs" runat="server" />
<asp:TextBox ID="tbAllowResetUsersFromOUs" runat="server" /><br />
</asp:Panel>
<asp:Literal ID="ltLocalization" runat="server" />
<asp:DropDownList ID="ddlLocalization" runat="server" /><br />
<asp:Literal ID="ltPageRedirectUrl" runat="server" />
<asp:TextBox ID="tbPageRedirectUrl" runat="server" /><br />
<asp:CheckBox ID="cbShowPasswordToUser" runat="server" /><br />
<asp:CheckBox ID="cbUnlockAccount" runat="server" /><br />
<asp:CheckBox ID="cbShowCaptcha" runat="server" /><br />
<asp:CheckBox ID="cbEnableAccount" runat="server" /><br />
<asp:CheckBox ID="cbMustChangePassword" runat="server" /><br />
<asp:CheckBox ID="cbCheckForValidEmail" runat="server" /><br />
<asp:Panel ID="panSecQuests" runat="server">
<legend id="lgdSecQuests" runat="server"></legend>
<asp:Literal ID="ltrSecQuests" runat="server" />
<asp:Literal ID="ltrSecQue1" runat="server" />
<asp:TextBox ID="txtSecQue1" runat="server" /><br />
<asp:Literal ID="ltrSecAns1" runat="server" />
<asp:TextBox ID="txtSecAns1" runat="server" /><br />
<asp:Literal ID="ltrSecQue2" runat="server" />
<asp:TextBox ID="txtSecQue2" runat="server" /><br />
<asp:Literal ID="ltrSecAns2" runat="server" />
<asp:TextBox ID="txtSecAns2" runat="server" /><br />
<asp:Literal ID="ltrSecQue3" runat="server" />
<asp:TextBox ID="txtSecQue3" runat="server" /><br />
<asp:Literal ID="ltrSecAns3" runat="server" />
<asp:TextBox ID="txtSecAns3" runat="server" /><br />
</asp:Panel>
<asp:Panel ID="panEMailOptions" runat="server">
<legend id="lgdEMailOpt" runat="server"></legend>
<asp:Literal ID="ltrEMailOpt" runat="server" />
<asp:Literal ID="ltrConfirmEmailSubj" runat="server" />
<asp:TextBox ID="txtConfirmEmailSubj" runat="server" /><br />
<asp:Literal ID="ltrConfirmEmailBody" runat="server" />
<asp:TextBox ID="txtConfirmEmailBody" runat="server" TextMode="MultiLine" /><br />
<asp:Literal ID="ltrEmailBody" runat="server" />
<asp:TextBox ID="txtEmailBody" runat="server" TextMode="MultiLine" /><br />
</asp:Panel>
<asp:Panel ID="panAuthenticationMode" runat="server">
<asp:Literal ID="ltrPasswordStrong" runat="server" />
<asp:Literal ID="ltrPasswordLength" runat="server" />
<asp:TextBox ID="txtPasswordLength" runat="server" /><br />
<asp:CheckBox ID="cbAllowLetters" runat="server" /><br />
<asp:CheckBox ID="cbAllowUpperLetters" runat="server" /><br />
<asp:CheckBox ID="cbAllowDigits" runat="server" /><br />
<asp:CheckBox ID="cbAllowSpecificSigns" runat="server" /><br />
</asp:Panel>
