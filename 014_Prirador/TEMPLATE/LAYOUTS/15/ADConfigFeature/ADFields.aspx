<%@ Page Language="C#" Inherits="Prirador.SharePoint.ADConfigFeature.ADFields, Prirador.SharePoint.ADConfigFeature" %>
<%@ Register TagPrefix="ad" TagName="FieldsetFields" Src="~/_controltemplates/15/ADConfigFeature/FieldsetFields.ascx" %>
<%@ Register TagPrefix="ad" TagName="FieldsetsOptions" Src="~/_controltemplates/15/ADConfigFeature/FieldsetsOptions.ascx" %>
<html>
<body>
<form id="form1" runat="server">
<asp:HyperLink ID="hlHome" runat="server" /> &gt; <asp:HyperLink ID="hlSiteSettings" runat="server" Text="Site Settings" /> &gt; <asp:HyperLink ID="hlSettingsPage" runat="server" Text="Settings" />
<h2>Fields</h2>
<ad:FieldsetFields ID="fieldsetFields" runat="server" />
<h2>Fieldsets</h2>
<ad:FieldsetsOptions ID="fieldsetsOptions" runat="server" />
</form>
</body>
</html>
