<%@ Page Language="C#" Inherits="Prirador.SharePoint.FormExtender.VFESettings, Prirador.SharePoint.FormExtender" %>
<%@ Register TagPrefix="fe" TagName="VFESettingsControl" Src="~/_controltemplates/15/PriradorFormExtender/VFESettingsControl.ascx" %>
<%-- Plainest form: the links the page sets and its settings control. --%>
<html><head runat="server"><title>List Form Extender settings</title></head>
<body><form id="aspnetForm" runat="server">
<asp:ScriptManager ID="ScriptManager" runat="server" />
<asp:HyperLink ID="hlListSettings" runat="server" />
<h2>List Form Extender settings</h2>
<fe:VFESettingsControl ID="VFESettingsControl" runat="server" />
</form></body></html>
