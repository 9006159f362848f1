<%@ Control Language="C#" Inherits="Prirador.SharePoint.TaskManager.Controls.ToolParts.Templates.AboutToolPartTemplate, Prirador.SharePoint.TaskManager" %>
<asp:Literal ID="ltrAssemblyInfo" runat="server" />
<asp:Literal ID="ltrLicenseInfo" runat="server" />
<asp:Literal ID="ltrCopyright" runat="server" />
