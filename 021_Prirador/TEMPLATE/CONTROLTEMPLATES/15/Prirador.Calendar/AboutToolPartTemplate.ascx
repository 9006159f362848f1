<%@ Control Language="C#" Inherits="Prirador.SharePoint.Calendar.Templates.CalendarAboutToolPartTemplate, Prirador.SharePoint.Calendar" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="cal" Namespace="Prirador.SharePoint.Calendar.Templates" Assembly="Prirador.SharePoint.Calendar" %>
<%-- Plainest form: the controls the code-behind uses. --%>
<asp:Literal ID="ltrAssemblyInfo" runat="server"></asp:Literal>
<asp:Literal ID="ltrLicenseInfo" runat="server"></asp:Literal>
<asp:Literal ID="ltrCopyright" runat="server"></asp:Literal>
