<%@ Page Language="C#" Inherits="Prirador.SharePoint.FileCopyMove.FileCopyMoveSettings, Prirador.SharePoint.FileCopyMove" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="cm" TagName="FieldsPicker" Src="~/_controltemplates/15/Prirador.SharePoint.FileCopyMove/FieldsPicker.ascx" %>
<%-- Plainest form: the list's File Copy/Move settings (?List=), the controls the code-behind names. --%>
<html>
<head><title>File Copy/Move Settings</title></head>
<body>
<form id="aspnetForm" runat="server">
  <asp:ScriptManager ID="ScriptManager" runat="server" />
  <asp:PlaceHolder ID="phLicense" runat="server" />
  <asp:CheckBox ID="cbCrossSiteOperation" runat="server" Text="Allow cross-site operations" />
  <SharePoint:InputFormSection ID="ifsCamlSettings" runat="server">
    <SharePoint:InputFormControl ID="ifcCamlEnable" runat="server"><asp:CheckBox ID="cbCamlFilterEnable" runat="server" Text="CAML filter" /></SharePoint:InputFormControl>
  </SharePoint:InputFormSection>
  <SharePoint:InputFormSection ID="ifsFastSearchSettings" runat="server">
    <SharePoint:InputFormControl ID="ifcFastSearchEnable" runat="server"><asp:CheckBox ID="cbFastSearchEnable" runat="server" Text="Fast search" /></SharePoint:InputFormControl>
    <SharePoint:InputFormControl ID="ifcFastSearchResultLenght" runat="server"><asp:TextBox ID="txbFastSearchResultLenght" runat="server" /></SharePoint:InputFormControl>
    <SharePoint:InputFormControl ID="ifcFastSearchFieldsPicker" runat="server"><cm:FieldsPicker ID="fieldsPicker" runat="server" /></SharePoint:InputFormControl>
  </SharePoint:InputFormSection>
  <SharePoint:InputFormSection ID="ifsTaxonomySettings" runat="server">
    <SharePoint:InputFormControl ID="ifcTaxonomyEnable" runat="server"><asp:CheckBox ID="cbTaxonomyEnable" runat="server" Text="Taxonomy filter" /></SharePoint:InputFormControl>
  </SharePoint:InputFormSection>
  <SharePoint:InputFormSection ID="ifsLimitView" runat="server">
    <SharePoint:InputFormControl ID="ifcLimitView" runat="server"><asp:TextBox ID="txbLimitView" runat="server" /></SharePoint:InputFormControl>
  </SharePoint:InputFormSection>
  <SharePoint:InputFormSection ID="ifsDefaultFilter" runat="server">
    <SharePoint:InputFormControl ID="ifcDefaultFilter" runat="server"><asp:DropDownList ID="ddlDefaultFilter" runat="server" /></SharePoint:InputFormControl>
  </SharePoint:InputFormSection>
  <asp:Button ID="btnOk" runat="server" Text="OK" /> <asp:Button ID="btnCancel" runat="server" Text="Cancel" />
</form>
</body>
</html>
