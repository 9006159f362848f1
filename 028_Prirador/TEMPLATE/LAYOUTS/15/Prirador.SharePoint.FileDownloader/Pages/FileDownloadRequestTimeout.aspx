<%@ Page Language="C#" Inherits="Prirador.SharePoint.FileDownloader.Layouts.Prirador.SharePoint.FileDownloader.Pages.FileDownloadRequestTimeout, Prirador.SharePoint.FileDownloader" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- Plainest form (Central Administration): the controls the code-behind names. --%>
<html>
<head><title>Bulk File Download request timeout</title></head>
<body>
<form id="aspnetForm" runat="server">
  <asp:PlaceHolder ID="phLicense" runat="server" />
  <asp:PlaceHolder ID="phContent" runat="server">
    <SharePoint:InputFormSection ID="ifsWebApplication" runat="server"><SharePoint:InputFormControl ID="ifcWebApplication" runat="server"><SharePoint:WebApplicationSelector ID="webAppSelector" runat="server" /></SharePoint:InputFormControl></SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsRequestTimeout" runat="server"><SharePoint:InputFormControl ID="ifcRequestTimeout" runat="server"><asp:TextBox ID="txbRequestTimeout" runat="server" /></SharePoint:InputFormControl></SharePoint:InputFormSection>
    <asp:Button ID="btnOk" runat="server" /> <asp:Button ID="btnBack" runat="server" />
  </asp:PlaceHolder>
</form>
</body>
</html>
