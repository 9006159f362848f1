<%@ Page Language="C#" Inherits="Prirador.UrlShortener.Admin.PriradorUrlShortenerSettings, Prirador.UrlShortener" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- Plainest form: Central Administration's Url Shortener settings; the controls the code-behind names. --%>
<html>
<head><title>Prirador Url Shortener Settings</title></head>
<body>
<form id="aspnetForm" runat="server">
  <asp:PlaceHolder ID="phLicense" runat="server" />
  <asp:PlaceHolder ID="phContent" runat="server">
    <SharePoint:InputFormSection ID="ifsWebApplication" runat="server">
      <SharePoint:WebApplicationSelector ID="webAppSelector" runat="server" />
    </SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsShortUrl" runat="server">
      <SharePoint:InputFormControl ID="ifcShortUrl" runat="server"><asp:DropDownList ID="ddlWebApp" runat="server" /></SharePoint:InputFormControl>
    </SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="ifsDefaultShortUrl" runat="server">
      <SharePoint:InputFormControl ID="ifcDefaultShortUrl" runat="server"><asp:DropDownList ID="ddlDefaultWebApp" runat="server" /></SharePoint:InputFormControl>
    </SharePoint:InputFormSection>
    <asp:Button ID="btnOk" runat="server" /> <asp:Button ID="btnCancel" runat="server" />
  </asp:PlaceHolder>
</form>
</body>
</html>
