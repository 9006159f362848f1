<%@ Page Language="C#" Inherits="Prirador.SharePoint.PasswordExpiration.PEJobSettings, Prirador.SharePoint.PasswordExpiration" %>
<%@ Register TagPrefix="pe" TagName="PESControl" Src="~/_controltemplates/15/PriradorPasswordExpiration/PESControl.ascx" %>
<html>
<body>
<form id="form1" runat="server">
<asp:ScriptManager ID="sm" runat="server" />
<asp:HyperLink ID="hlBackToSettings" runat="server" />
<pe:PESControl ID="pesControl" runat="server" />
</form>
</body>
</html>
