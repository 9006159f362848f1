<%@ Page Language="C#" Inherits="IncomingEmail.Layouts.PriradorIncomingEmail.PriradorIncomingEmailSettings, Prirador.SharePoint.IncomingEmail" %>
<%@ Register TagPrefix="ie" TagName="Pop3BoxesList" Src="~/_controltemplates/15/IncomingEmail/Pop3BoxesList.ascx" %>
<%-- Plainest form: the links, the licence placeholder (its notice is added on load, so it holds nothing else) and the boxes list. --%>
<html><head runat="server"><title>Incoming E-mail settings</title></head>
<body><form id="aspnetForm" runat="server">
<asp:HyperLink ID="hlHome" runat="server" Text="Home" /> &gt; <asp:HyperLink ID="hlSiteSettings" runat="server" Text="Site Settings" /> &gt; Incoming E-mail
<h2>Prirador Incoming E-mail: e-mail boxes</h2>
<asp:PlaceHolder ID="phInnerControl" runat="server" />
<ie:Pop3BoxesList ID="Pop3BoxesList" runat="server" />
</form></body></html>
