<%@ Control Language="C#" Inherits="IncomingEmail.ControlTemplates.IncomingEmail.Pop3BoxEditForm, Prirador.SharePoint.IncomingEmail" %>
<%-- Plainest form: the controls the code-behind names, in its order. --%>
<table>
<tr><td>Name</td><td><asp:TextBox ID="tbName" runat="server" /><asp:RequiredFieldValidator ID="rfvName" runat="server" ControlToValidate="tbName" Text="*" /></td></tr>
<tr><td>Active</td><td><asp:CheckBox ID="cbIsActive" runat="server" Checked="true" /></td></tr>
<tr><td>Protocol</td><td><asp:DropDownList ID="ddlConnectionType" runat="server" AutoPostBack="true"><asp:ListItem Value="0">POP3</asp:ListItem><asp:ListItem Value="1">IMAP</asp:ListItem></asp:DropDownList></td></tr>
<tr><td>Server</td><td><asp:TextBox ID="tbPop3ServerHost" runat="server" /><asp:RequiredFieldValidator ID="rfvPop3ServerHost" runat="server" ControlToValidate="tbPop3ServerHost" Text="*" /></td></tr>
<tr><td>Port</td><td><asp:TextBox ID="tbPop3ServerPort" runat="server" /><asp:RequiredFieldValidator ID="rfvPop3ServerPort" runat="server" ControlToValidate="tbPop3ServerPort" Text="*" /></td></tr>
<tr><td>Security</td><td><asp:DropDownList ID="ddlSecureConnectionType" runat="server"><asp:ListItem Value="0">None</asp:ListItem><asp:ListItem Value="1">SSL</asp:ListItem><asp:ListItem Value="2">TLS</asp:ListItem></asp:DropDownList></td></tr>
<tr><td>User</td><td><asp:TextBox ID="tbUserName" runat="server" /><asp:RequiredFieldValidator ID="rfvUserName" runat="server" ControlToValidate="tbUserName" Text="*" /></td></tr>
<tr><td>Password</td><td><asp:TextBox ID="tbPassword" runat="server" TextMode="Password" /><asp:RequiredFieldValidator ID="rfvPassword" runat="server" ControlToValidate="tbPassword" Text="*" /></td></tr>
<tr><td>Check every (minutes)</td><td><asp:TextBox ID="tbCheckPeriod" runat="server" /><asp:RequiredFieldValidator ID="rfvCheckPeriod" runat="server" ControlToValidate="tbCheckPeriod" Text="*" /><asp:RangeValidator ID="rvCheckPeriod" runat="server" ControlToValidate="tbCheckPeriod" Type="Integer" MinimumValue="1" MaximumValue="1000" Text="*" /></td></tr>
<tr><td colspan="2"><asp:Button ID="btnCheckSettings" runat="server" Text="Check settings" CausesValidation="false" /> <asp:Button ID="btnReceiveEmail" runat="server" Text="Receive e-mail now" CausesValidation="false" /> <asp:Label ID="lbResultMessage" runat="server" /></td></tr>
<tr id="trImapSubscriptionsSectionLine" runat="server"><td colspan="2"><hr /></td></tr>
<tr id="trImapSubscriptions" runat="server"><td>IMAP folders</td><td><asp:CheckBoxList ID="cblIMAPSubscriptions" runat="server" /><asp:Button ID="btnGetAllImapFolders" runat="server" Text="Get all IMAP folders" CausesValidation="false" /> <asp:Label ID="lbGetAllImapFoldersResult" runat="server" /></td></tr>
<tr><td colspan="2"><asp:RadioButton ID="rbList" runat="server" GroupName="Target" Text="Save to a list or library" Checked="true" AutoPostBack="true" /></td></tr>
<tr id="lnLabel" runat="server"><td colspan="2">List or library</td></tr>
<tr id="lnContent" runat="server"><td colspan="2"><asp:DropDownList ID="ddlAvailableLists" runat="server" /></td></tr>
<tr><td colspan="2"><asp:RadioButton ID="rbPath" runat="server" GroupName="Target" Text="Save to a local folder" AutoPostBack="true" /></td></tr>
<tr id="ldpLabel" runat="server"><td colspan="2">Local folder</td></tr>
<tr id="ldpContent" runat="server"><td colspan="2"><asp:TextBox ID="tbLocalDiskPath" runat="server" Enabled="false" /></td></tr>
<tr id="trAttachments" runat="server"><td>Attachments (libraries)</td><td>
  <asp:RadioButton ID="rbSaveAttachmentNo" runat="server" GroupName="Attachments" Text="Keep in the e-mail" Checked="true" /><br />
  <asp:RadioButton ID="rbSaveAttachmentInRoot" runat="server" GroupName="Attachments" Text="Save as separate documents" /><br />
  <asp:RadioButton ID="rbSaveAttachmentInFolderGroupBySubject" runat="server" GroupName="Attachments" Text="Folders by subject" /><br />
  <asp:RadioButton ID="rbSaveAttachmentInFolderGroupBySender" runat="server" GroupName="Attachments" Text="Folders by sender" /><br />
  <asp:RadioButton ID="rbSaveAttachmentInFolderGroupByFileName" runat="server" GroupName="Attachments" Text="Folder per e-mail" /></td></tr>
<tr><td colspan="2"><asp:Button ID="btnSave" runat="server" Text="Save" /> <asp:Button ID="btnCancel" runat="server" Text="Cancel" CausesValidation="false" /></td></tr>
</table>
