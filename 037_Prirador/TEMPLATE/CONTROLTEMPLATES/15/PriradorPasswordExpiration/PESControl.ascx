<%@ Control Language="C#" Inherits="Prirador.SharePoint.PasswordExpiration.PESControl, Prirador.SharePoint.PasswordExpiration" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="ck" Namespace="CKEditor.NET" Assembly="CKEditor.NET" %>
<asp:Label ID="lbRightsMessage" runat="server" />
<asp:Panel ID="pnMain" runat="server">
<asp:Button ID="btnSave" runat="server" /> <asp:Button ID="btnCancel" runat="server" />
<h3><asp:Literal ID="ltDomainSettings" runat="server" /></h3>
<div><asp:Literal ID="ltDomainName" runat="server" /> <asp:TextBox ID="tbDomainName" runat="server" /></div>
<div><asp:Literal ID="ltDomainLogin" runat="server" /> <asp:TextBox ID="tbDomainLogin" runat="server" /></div>
<div><asp:Literal ID="ltDomainPass" runat="server" /> <asp:TextBox ID="tbDomainPass" runat="server" TextMode="Password" /></div>
<div><asp:Button ID="btnTestDConnection" runat="server" /> <asp:Label ID="lbTestDConnectionResult" runat="server" /></div>
<asp:UpdatePanel ID="upSMTP" runat="server"><ContentTemplate>
<h3><asp:Literal ID="ltSMTPSettings" runat="server" /></h3>
<asp:RadioButtonList ID="rblSMTPType" runat="server" AutoPostBack="true"><asp:ListItem Value="0" /><asp:ListItem Value="1" /></asp:RadioButtonList>
<asp:Panel ID="pnCustomSMTP" runat="server">
<div><asp:Literal ID="ltSMTPServer" runat="server" /> <asp:TextBox ID="tbServerName" runat="server" /></div>
<div><asp:Literal ID="ltSMTPPort" runat="server" /> <asp:TextBox ID="tbPort" runat="server" /></div>
<div><asp:Literal ID="ltSMTPLogin" runat="server" /> <asp:TextBox ID="tbLogin" runat="server" /></div>
<div><asp:Literal ID="ltSMTPPass" runat="server" /> <asp:TextBox ID="tbPassword" runat="server" TextMode="Password" /></div>
<div><asp:Literal ID="ltSecureConnection" runat="server" /> <asp:RadioButtonList ID="rblSCType" runat="server"><asp:ListItem Value="0" /><asp:ListItem Value="1" /><asp:ListItem Value="2" /></asp:RadioButtonList></div>
<div><asp:Literal ID="ltFromName" runat="server" /> <asp:TextBox ID="tbFromName" runat="server" /></div>
<div><asp:Literal ID="ltFromEmail" runat="server" /> <asp:TextBox ID="tbFromEmail" runat="server" /></div>
</asp:Panel>
<div><asp:Button ID="btnTestEmail" runat="server" /> <asp:Label ID="lbTestMessage" runat="server" /></div>
</ContentTemplate></asp:UpdatePanel>
<h3><asp:Literal ID="ltNotificationSchedule" runat="server" /></h3>
<div><asp:Literal ID="ltFirstNotification" runat="server" /> <asp:TextBox ID="tbFirstNotificationDays" runat="server" /></div>
<div><asp:Literal ID="ltSecondNotification" runat="server" /> <asp:TextBox ID="tbSecondNotificationDays" runat="server" /></div>
<div><asp:Literal ID="ltDailyNotification" runat="server" /> <asp:TextBox ID="tbDailyNotificationDays" runat="server" /></div>
<div><asp:Literal ID="ltPreferableSendingTime" runat="server" /> <asp:DropDownList ID="ddlPNH" runat="server"><asp:ListItem Value="0" /><asp:ListItem Value="1" /><asp:ListItem Value="2" /><asp:ListItem Value="3" /><asp:ListItem Value="4" /><asp:ListItem Value="5" /><asp:ListItem Value="6" /><asp:ListItem Value="7" /><asp:ListItem Value="8" /><asp:ListItem Value="9" /><asp:ListItem Value="10" /><asp:ListItem Value="11" /><asp:ListItem Value="12" /><asp:ListItem Value="13" /><asp:ListItem Value="14" /><asp:ListItem Value="15" /><asp:ListItem Value="16" /><asp:ListItem Value="17" /><asp:ListItem Value="18" /><asp:ListItem Value="19" /><asp:ListItem Value="20" /><asp:ListItem Value="21" /><asp:ListItem Value="22" /><asp:ListItem Value="23" /></asp:DropDownList>:<asp:DropDownList ID="ddlPNM" runat="server"><asp:ListItem Value="0" /><asp:ListItem Value="30" /></asp:DropDownList></div>
<div><asp:Literal ID="ltExcludedUsers" runat="server" /> <SharePoint:PeopleEditor ID="peExcludeUsersGroups" runat="server" /></div>
<h3><asp:Literal ID="ltEmailMessageTemplate" runat="server" /></h3>
<div><asp:Literal ID="ltSubject" runat="server" /> <asp:TextBox ID="tbEmailSubject" runat="server" /></div>
<div><asp:Literal ID="ltMessage" runat="server" /> <asp:Literal ID="ltInsertTagsMessage" runat="server" /></div>
<asp:PlaceHolder ID="phMessageTemplate" runat="server"><ck:CKEditorControl ID="ckEditor" runat="server" /></asp:PlaceHolder>
<div><asp:Literal ID="ltMessageDateFormat" runat="server" /> <asp:TextBox ID="tbMessageDateFormat" runat="server" /> <asp:HyperLink ID="hlMessageDateFormat" runat="server" /></div>
<div><asp:Literal ID="ltSendCopyMessage" runat="server" /> <asp:RadioButtonList ID="rblEmailCopyOptions" runat="server"><asp:ListItem Value="0" Selected="True" /><asp:ListItem Value="1" /></asp:RadioButtonList></div>
<div><asp:Literal ID="ltEmails" runat="server" /> <asp:TextBox ID="tbEmailCopyAddressess" runat="server" /></div>
<div><asp:Literal ID="ltEnableClientSideNotifications" runat="server" /> <asp:CheckBox ID="cbEnableClientSideNotifications" runat="server" /></div>
<asp:Button ID="btnSave2" runat="server" /> <asp:Button ID="btnCancel2" runat="server" />
</asp:Panel>
