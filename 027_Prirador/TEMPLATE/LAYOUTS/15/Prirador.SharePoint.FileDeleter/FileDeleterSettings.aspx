<%@ Page Language="C#" Inherits="Prirador.SharePoint.FileDeleter.FileDeleterSettings, Prirador.SharePoint.FileDeleter" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="fd" TagName="FieldsPicker" Src="~/_controltemplates/15/Prirador.SharePoint.FileDeleter/FieldsPicker.ascx" %>
<%-- Plainest form: the list's Bulk File Delete settings (?listId=), the controls the code-behind names, section by section. --%>
<html>
<head><title>Bulk File Delete Settings</title></head>
<body>
<form id="aspnetForm" runat="server">
  <SharePoint:InputFormSection ID="ifsCamlSettings" runat="server">
    <SharePoint:InputFormControl ID="ifcCamlEnable" runat="server"><asp:CheckBox ID="cbCamlFilterEnable" runat="server" /></SharePoint:InputFormControl>
  </SharePoint:InputFormSection>
  <SharePoint:InputFormSection ID="ifsFastSearchSettings" runat="server">
    <SharePoint:InputFormControl ID="ifcFastSearchEnable" runat="server"><asp:CheckBox ID="cbFastSearchEnable" runat="server" /></SharePoint:InputFormControl>
    <SharePoint:InputFormControl ID="ifcFastSearchResultLenght" runat="server"><asp:TextBox ID="txbFastSearchResultLenght" runat="server" /></SharePoint:InputFormControl>
    <SharePoint:InputFormControl ID="ifcFastSearchFieldsPicker" runat="server"><fd:FieldsPicker ID="fieldsPicker" runat="server" /></SharePoint:InputFormControl>
  </SharePoint:InputFormSection>
  <SharePoint:InputFormSection ID="ifsTaxonomySettings" runat="server">
    <SharePoint:InputFormControl ID="ifcTaxonomyEnable" runat="server"><asp:CheckBox ID="cbTaxonomyEnable" runat="server" /></SharePoint:InputFormControl>
  </SharePoint:InputFormSection>
  <SharePoint:InputFormSection ID="ifsLimitView" runat="server">
    <SharePoint:InputFormControl ID="ifcLimitView" runat="server"><asp:TextBox ID="txbLimitView" runat="server" /></SharePoint:InputFormControl>
  </SharePoint:InputFormSection>
  <SharePoint:InputFormSection ID="ifsDefaultFilter" runat="server">
    <SharePoint:InputFormControl ID="ifcDefaultFilter" runat="server"><asp:DropDownList ID="ddlDefaultFilter" runat="server" /></SharePoint:InputFormControl>
  </SharePoint:InputFormSection>
  <asp:Button ID="btnSave" runat="server" /> <asp:Button ID="btnCancel" runat="server" />
</form>
</body>
</html>
