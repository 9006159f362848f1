<%@ Page Language="C#" Inherits="Prirador.SharePoint.BulkEdit.BulkEditSettings, Prirador.SharePoint.BulkEdit" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="be" TagName="FieldsListView" Src="~/_controltemplates/15/Prirador.SharePoint.BulkEdit/FieldsListView.ascx" %>
<%@ Register TagPrefix="be" TagName="FieldsPicker" Src="~/_controltemplates/15/Prirador.SharePoint.BulkEdit/FieldsPicker.ascx" %>
<%-- Plainest form: the list's Bulk Edit settings (?List=), the controls the code-behind names, section by section. --%>
<html>
<head><title>Bulk Edit Settings</title></head>
<body>
<form id="aspnetForm" runat="server">
  <asp:ScriptManager ID="ScriptManager" runat="server" />
  <asp:PlaceHolder ID="phLicense" runat="server" />
  <asp:PlaceHolder ID="phContents" runat="server">
    <p><asp:Label ID="lblFieldDescr" runat="server" /></p>
    <be:FieldsListView ID="vflv" runat="server" />
    <p><asp:Label ID="lblViewDescr" runat="server" /><br /><asp:Label ID="lblView" runat="server" /> <asp:DropDownList ID="ddlView" runat="server" /></p>
    <p><asp:Label ID="lblDefaultField" runat="server" /> <asp:DropDownList ID="ddlField" runat="server" /></p>
    <p><asp:CheckBox ID="cbTreeChecked" runat="server" /></p>
    <p><asp:Label ID="lblWorkflow" runat="server" /><br /><asp:Label ID="lblWorkflowDescr" runat="server" /><br /><asp:CheckBox ID="cbStartWorkflow" runat="server" /></p>
    <p><asp:Label ID="lblChangeCT" runat="server" /><br /><asp:Label ID="lblChangeCTDescr" runat="server" /><br /><asp:CheckBox ID="cbChangeCT" runat="server" /></p>
    <p><asp:Label ID="lblLongOperDescr" runat="server" /><br />
      <asp:Label ID="lblLongOperLeading" runat="server" /> <asp:TextBox ID="txbLongOperLeading" runat="server" /><br />
      <asp:Label ID="lblLongOperTrailing" runat="server" /> <asp:TextBox ID="txbLongOperTrailing" runat="server" /></p>
    <SharePoint:InputFormSection ID="ifsCamlSettings" runat="server">
      <SharePoint:InputFormControl ID="ifcCamlEnable" runat="server"><asp:CheckBox ID="cbCamlFilterEnable" runat="server" /></SharePoint:InputFormControl>
    </SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsFastSearchSettings" runat="server">
      <SharePoint:InputFormControl ID="ifcFastSearchEnable" runat="server"><asp:CheckBox ID="cbFastSearchEnable" runat="server" /></SharePoint:InputFormControl>
      <SharePoint:InputFormControl ID="ifcFastSearchResultLenght" runat="server"><asp:TextBox ID="txbFastSearchResultLenght" runat="server" /></SharePoint:InputFormControl>
      <SharePoint:InputFormControl ID="ifcFastSearchFieldsPicker" runat="server"><be:FieldsPicker ID="fieldsPicker" runat="server" /></SharePoint:InputFormControl>
    </SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsTaxonomySettings" runat="server">
      <SharePoint:InputFormControl ID="ifcTaxonomyEnable" runat="server"><asp:CheckBox ID="cbTaxonomyEnable" runat="server" /></SharePoint:InputFormControl>
    </SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsLimitView" runat="server">
      <SharePoint:InputFormControl ID="ifcLimitView" runat="server"><asp:TextBox ID="txbLimitView" runat="server" /></SharePoint:InputFormControl>
    </SharePoint:InputFormSection>
    <asp:Button ID="btnOK" runat="server" /> <asp:Button ID="btnCancel" runat="server" />
  </asp:PlaceHolder>
</form>
</body>
</html>
