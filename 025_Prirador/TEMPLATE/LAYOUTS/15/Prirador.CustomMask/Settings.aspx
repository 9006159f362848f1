<%@ Page Language="C#" Inherits="Prirador.CustomMask.Settings, Prirador.CustomMask" %>
<%@ Register TagPrefix="cm" TagName="SettingsControl" Src="~/_controltemplates/15/Prirador.CustomMask/SettingsControl.ascx" %>
<%-- Plainest form: the list's unique-column settings (?List=), the controls the code-behind names. --%>
<html>
<head><title>Custom Mask Settings</title></head>
<body>
<form id="aspnetForm" runat="server">
  <h2><asp:Label ID="lbPageTitle2" runat="server" Text="Unique columns" /></h2>
  <asp:PlaceHolder ID="phInnerControl" runat="server" />
  <asp:PlaceHolder ID="phFieldSetting" runat="server"><cm:SettingsControl ID="settingsControl" runat="server" /></asp:PlaceHolder>
</form>
</body>
</html>
