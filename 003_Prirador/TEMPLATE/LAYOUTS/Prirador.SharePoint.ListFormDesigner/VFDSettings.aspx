<%@ Page Language="C#" Inherits="Prirador.SharePoint.ListFormDesigner.VFDSettingsPage, Prirador.SharePoint.ListFormDesigner" %>
<%@ Register TagPrefix="lfd" TagName="Settings" Src="~/_controltemplates/Prirador.SharePoint.ListFormDesigner/VFDSettingsControl.ascx" %>
<html>
<head><title>Prirador List Form Designer settings</title></head>
<body>
<form id="form1" runat="server">
  <asp:HyperLink ID="hlListSettings" runat="server" />
  <lfd:Settings ID="VFDSettingsControl" runat="server" />
</form>
</body>
</html>
