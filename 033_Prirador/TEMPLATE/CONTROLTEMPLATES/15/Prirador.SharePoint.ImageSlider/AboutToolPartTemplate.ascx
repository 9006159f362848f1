<%@ Control Language="C#" Inherits="Prirador.SharePoint.ImageSlider.AboutToolPartTemplate, Prirador.SharePoint.ImageSlider" %>
<asp:Literal ID="ltrAssemblyInfo" runat="server" /><asp:Literal ID="ltrLicenseInfo" runat="server" /><asp:Literal ID="ltrCopyright" runat="server" />
