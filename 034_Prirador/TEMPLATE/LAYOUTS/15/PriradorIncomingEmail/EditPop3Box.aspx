<%@ Page Language="C#" Inherits="IncomingEmail.Layouts.PriradorIncomingEmail.EditPop3Box, Prirador.SharePoint.IncomingEmail" %>
<%@ Register TagPrefix="ie" TagName="Pop3BoxEditForm" Src="~/_controltemplates/15/IncomingEmail/Pop3BoxEditForm.ascx" %>
<%-- Plainest form: the breadcrumb links, the titles, the licence placeholder and the box form. --%>
<html><head runat="server"><title>E-mail box</title></head>
<body><form id="aspnetForm" runat="server">
<asp:HyperLink ID="hlHome" runat="server" Text="Home" /> &gt; <asp:HyperLink ID="hlSiteSettings" runat="server" Text="Site Settings" /> &gt;
<asp:HyperLink ID="hlSettingsPage" runat="server" Text="Incoming E-mail" /> &gt; <asp:Label ID="lbActionName" runat="server" />
<h2><asp:Label ID="lbPageTitle2" runat="server" /></h2>
<asp:PlaceHolder ID="phInnerControl" runat="server" />
<ie:Pop3BoxEditForm ID="Pop3BoxEditForm" runat="server" />
</form></body></html>
