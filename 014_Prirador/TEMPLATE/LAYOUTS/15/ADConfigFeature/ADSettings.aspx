<%@ Page Language="C#" Inherits="Prirador.SharePoint.ADConfigFeature.ADSettings, Prirador.SharePoint.ADConfigFeature" %>
<%@ Register TagPrefix="ad" TagName="DefaultLogin" Src="~/_controltemplates/15/ADConfigFeature/DefaultLoginControl.ascx" %>
<html>
<body>
<form id="form1" runat="server">
<asp:HyperLink ID="hlHome" runat="server" /> &gt; <asp:HyperLink ID="hlSiteSettings" runat="server" Text="Site Settings" />
<h2>Active Directory Default Connection Settings</h2>
<ad:DefaultLogin ID="defaultLogin" runat="server" />
</form>
</body>
</html>
