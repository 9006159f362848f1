<%@ Page Language="C#" Inherits="Prirador.SharePoint.FormExtender.VFEEditFieldSettings, Prirador.SharePoint.FormExtender" %>
<%@ Register TagPrefix="fe" TagName="VFEEditFieldSettingsControl" Src="~/_controltemplates/15/PriradorFormExtender/VFEEditFieldSettingsControl.ascx" %>
<%-- Plainest form: the links the page sets and its settings control. --%>
<html><head runat="server"><title>List Form Extender field settings</title></head>
<body><form id="aspnetForm" runat="server">
<asp:ScriptManager ID="ScriptManager" runat="server" />
<asp:HyperLink ID="hlFormExtenderSettings" runat="server" Text="Form Extender settings" /> <asp:Literal ID="ltPageTitle" runat="server" /> <asp:Literal ID="ltPageTitle2" runat="server" />
<asp:HyperLink ID="hlListSettings" runat="server" />
<h2>List Form Extender field settings</h2>
<fe:VFEEditFieldSettingsControl ID="VFEEditFieldSettingsControl" runat="server" />
</form></body></html>
