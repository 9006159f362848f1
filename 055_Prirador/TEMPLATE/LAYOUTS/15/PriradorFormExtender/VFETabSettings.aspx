<%@ Page Language="C#" Inherits="Prirador.SharePoint.FormExtender.VFETabSettings, Prirador.SharePoint.FormExtender" %>
<%@ Register TagPrefix="fe" TagName="VFETabSettingsControl" Src="~/_controltemplates/15/PriradorFormExtender/VFETabSettingsControl.ascx" %>
<%-- Plainest form: the links the page sets and its settings control. --%>
<html><head runat="server"><title>List Form Extender tabs</title></head>
<body><form id="aspnetForm" runat="server">
<asp:ScriptManager ID="ScriptManager" runat="server" />
<asp:HyperLink ID="hlListSettings" runat="server" />
<h2>List Form Extender tabs</h2>
<fe:VFETabSettingsControl ID="VFETabSettingsControl" runat="server" />
</form></body></html>
