<%@ Page Language="C#" Inherits="Prirador.ImageGallery.Layouts.Prirador.ImageGallery.ImageGallerySettings, Prirador.ImageGallery" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- Plainest form: the library's (?List=) Thumbnail View settings, the controls the code-behind names. --%>
<html>
<head><title>Thumbnail View Settings</title></head>
<body>
<form id="aspnetForm" runat="server">
  <asp:PlaceHolder ID="phLicense" runat="server" />
  <SharePoint:InputFormSection Title="Thumbnails" runat="server">
    <p><asp:CheckBox ID="cbShowThumbnails" Text="Show images in thumbnails" runat="server" /></p>
    <p><asp:Label ID="lblWidth" Text="Width" runat="server" /> <asp:TextBox ID="tbxThumbWidth" runat="server" /></p>
    <p><asp:Label ID="lblHeight" Text="Height" runat="server" /> <asp:TextBox ID="tbxThumbHeight" runat="server" /></p>
  </SharePoint:InputFormSection>
  <SharePoint:InputFormSection ID="ifsAddvancedSettings" runat="server">
    <SharePoint:InputFormControl ID="ifcAddJquery" runat="server"><asp:CheckBox ID="cbAddJquery" runat="server" /></SharePoint:InputFormControl>
    <SharePoint:InputFormControl ID="ifcIsEnable" runat="server"><asp:CheckBox ID="cbIsEnable" runat="server" /></SharePoint:InputFormControl>
  </SharePoint:InputFormSection>
  <asp:Button ID="btnSave" Text="Save" runat="server" /> <asp:Button ID="btnCancel" Text="Cancel" runat="server" />
</form>
</body>
</html>
