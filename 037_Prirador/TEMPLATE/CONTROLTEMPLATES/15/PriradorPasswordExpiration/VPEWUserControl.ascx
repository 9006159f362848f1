<%@ Control Language="C#" Inherits="Prirador.SharePoint.PasswordExpiration.VPEWUserControl, Prirador.SharePoint.PasswordExpiration" %>
<asp:Label ID="lbMessage" runat="server" />
