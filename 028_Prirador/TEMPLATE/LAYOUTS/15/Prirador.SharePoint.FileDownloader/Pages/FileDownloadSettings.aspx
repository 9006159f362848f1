<%@ Page Language="C#" Inherits="Prirador.SharePoint.FileDownloader.Layouts.Prirador.SharePoint.FileDownloader.Pages.FileDownloadSettings, Prirador.SharePoint.FileDownloader" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="fd" TagName="FieldsPicker" Src="/_controltemplates/15/Prirador.SharePoint.FileDownloader/FieldsPicker.ascx" %>
<%@ Register TagPrefix="fd" TagName="ViewsPicker" Src="/_controltemplates/15/Prirador.SharePoint.FileDownloader/ViewsPicker.ascx" %>
<%-- Plainest form (?scope=0 farm, 1 site; ?listId={list id} a list): the controls the code-behind names. --%>
<html>
<head><title>Bulk File Download settings</title></head>
<body>
<form id="aspnetForm" runat="server">
  <asp:PlaceHolder ID="phLicense" runat="server" />
  <asp:PlaceHolder ID="phContent" runat="server">
    <SharePoint:InputFormSection ID="ifsDisable" runat="server"><SharePoint:InputFormControl ID="ifcDisable" runat="server"><asp:CheckBox ID="cbDisable" runat="server" /></SharePoint:InputFormControl></SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsFollowWebSettings" runat="server"><SharePoint:InputFormControl ID="ifcFollowWebSettings" runat="server"><asp:CheckBox ID="cbFollowWebSettings" runat="server" /></SharePoint:InputFormControl></SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsAllowedLists" runat="server"><SharePoint:InputFormControl ID="ifcAllowedLists" runat="server"><asp:CheckBoxList ID="ddlAllowedListTypes" runat="server" /></SharePoint:InputFormControl></SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsDefaultView" runat="server"><SharePoint:InputFormControl ID="ifcDefaultView" runat="server"><asp:DropDownList ID="ddlDefaultView" runat="server" /></SharePoint:InputFormControl></SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsAllowedViews" runat="server"><SharePoint:InputFormControl ID="ifcAllowedViews" runat="server"><fd:ViewsPicker ID="viewsPicker" runat="server" /></SharePoint:InputFormControl></SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsFilterEnable" runat="server"><SharePoint:InputFormControl ID="ifcFilterEnable" runat="server"><asp:CheckBox ID="cbFilterEnable" runat="server" /></SharePoint:InputFormControl></SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsFastSearch" runat="server">
      <SharePoint:InputFormControl ID="ifcFastSearchEnable" runat="server"><asp:CheckBox ID="cbFastSearchEnable" runat="server" /></SharePoint:InputFormControl>
      <SharePoint:InputFormControl ID="ifcFastSearchFieldsPicker" runat="server"><fd:FieldsPicker ID="fieldsPicker" runat="server" /></SharePoint:InputFormControl>
      <SharePoint:InputFormControl ID="ifcFastSearchViews" runat="server"><asp:DropDownList ID="ddlFastSearchViews" runat="server" /></SharePoint:InputFormControl>
    </SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsTaxonomyPickerEnable" runat="server"><SharePoint:InputFormControl ID="ifcTaxonomyPickerEnable" runat="server"><asp:CheckBox ID="cbTaxonomyPickerEnable" runat="server" /></SharePoint:InputFormControl></SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsFileSizeLimit" runat="server"><SharePoint:InputFormControl ID="ifcFileSizeLimit" runat="server"><asp:TextBox ID="txbFileSizeLimit" runat="server" /></SharePoint:InputFormControl></SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsDisplayFieldName" runat="server"><SharePoint:InputFormControl ID="ifcDisplayFieldName" runat="server"><asp:DropDownList ID="ddlDisplayFieldName" runat="server" /></SharePoint:InputFormControl></SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsIsLinkEnable" runat="server"><SharePoint:InputFormControl ID="ifcIsLinkEnable" runat="server"><asp:CheckBox ID="cbIsLinkEnable" runat="server" /></SharePoint:InputFormControl></SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsIsFileSizeDisplayed" runat="server"><SharePoint:InputFormControl ID="ifcIsFileSizeDisplayed" runat="server"><asp:CheckBox ID="cbIsFileSizeDisplayed" runat="server" /></SharePoint:InputFormControl></SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsItemCount" runat="server"><SharePoint:InputFormControl ID="ifcItemCount" runat="server"><asp:TextBox ID="txbItemCount" runat="server" /></SharePoint:InputFormControl></SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsPreserveFolder" runat="server"><SharePoint:InputFormControl ID="ifcPreserveFolder" runat="server"><asp:CheckBox ID="cbPreserveFolder" runat="server" /></SharePoint:InputFormControl></SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsCheckoutFiles" runat="server"><SharePoint:InputFormControl ID="ifcCheckoutFiles" runat="server"><asp:CheckBox ID="cbCheckoutFiles" runat="server" /></SharePoint:InputFormControl></SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsTempPath" runat="server"><SharePoint:InputFormControl ID="ifcTempPath" runat="server"><asp:TextBox ID="txbTempPath" runat="server" /></SharePoint:InputFormControl></SharePoint:InputFormSection>
    <asp:Button ID="btnSave" runat="server" /> <asp:Button ID="btnCancel" runat="server" />
  </asp:PlaceHolder>
</form>
</body>
</html>
