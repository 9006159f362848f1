<%@ Page Language="C#" Inherits="Prirador.SharePoint.FormExtender.VFEValidators, Prirador.SharePoint.FormExtender" %>
<%@ Register TagPrefix="fe" TagName="VFEValidatorsControl" Src="~/_controltemplates/15/PriradorFormExtender/VFEValidatorsControl.ascx" %>
<%-- Plainest form: the links the page sets and its settings control. --%>
<html><head runat="server"><title>List Form Extender validators</title></head>
<body><form id="aspnetForm" runat="server">
<asp:ScriptManager ID="ScriptManager" runat="server" />
<asp:HyperLink ID="hlListSettings" runat="server" />
<h2>List Form Extender validators</h2>
<fe:VFEValidatorsControl ID="VFEValidatorsControl" runat="server" />
</form></body></html>
