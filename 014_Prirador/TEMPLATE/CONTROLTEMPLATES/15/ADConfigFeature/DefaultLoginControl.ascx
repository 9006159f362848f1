<%@ Control Language="C#" Inherits="Prirador.SharePoint.ADConfigFeature.DefaultLoginControl, Prirador.SharePoint.ADConfigFeature" %>
<div><asp:Label ID="lbMessage" runat="server" /></div>
<div>Domain <asp:TextBox ID="tbDomainName" runat="server" /></div>
<div>Account <asp:TextBox ID="tbAccountName" runat="server" /></div>
<div>Password <asp:TextBox ID="tbPassword" runat="server" TextMode="Password" /></div>
<div><asp:Button ID="btnDefaultLoginInfoSave" runat="server" /> <asp:Button ID="btnClearSettings" runat="server" /></div>
