<%@ Control Language="C#" Inherits="Prirador.SharePoint.ResourceUtilization.Controls.ToolParts.Templates.AboutToolPartTemplate, Prirador.SharePoint.ResourceUtilization" %>
<asp:Literal ID="ltrAssemblyInfo" runat="server" />
<asp:Literal ID="ltrLicenseInfo" runat="server" />
<asp:Literal ID="ltrCopyright" runat="server" />
