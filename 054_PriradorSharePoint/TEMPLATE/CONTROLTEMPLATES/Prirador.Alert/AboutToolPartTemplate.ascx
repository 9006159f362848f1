<%@ Control Language="C#" Inherits="Prirador.SharePoint.Alert.Templates.AlertAboutToolPartTemplate, Prirador.SharePoint.AlertWebPart" %>
<asp:Literal ID="ltrAssemblyInfo" runat="server" />
<asp:Literal ID="ltrLicenseInfo" runat="server" />
<asp:Literal ID="ltrCopyright" runat="server" />
