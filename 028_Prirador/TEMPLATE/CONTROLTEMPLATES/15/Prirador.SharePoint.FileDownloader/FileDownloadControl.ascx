<%@ Control Language="C#" Inherits="Prirador.SharePoint.FileDownloader.ControlTemplates.FileDownloadControl, Prirador.SharePoint.FileDownloader" %>
<%-- Plainest form: the panel the code-behind fills (its settings in a hidden field) and the client app starts on. --%>
<asp:Panel ID="pnApp" runat="server" />
