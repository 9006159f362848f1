<%@ Control Language="C#" Inherits="Prirador.SharePoint.FileDownloader.ControlTemplates.ViewsPicker, Prirador.SharePoint.FileDownloader" %>
<%-- Plainest form: the hidden field of the allowed views (ids, comma separated). --%>
<asp:HiddenField ID="vfd_hfViews" runat="server" />
