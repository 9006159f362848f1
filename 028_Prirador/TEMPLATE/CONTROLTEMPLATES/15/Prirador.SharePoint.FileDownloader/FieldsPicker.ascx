<%@ Control Language="C#" Inherits="Prirador.SharePoint.FileDownloader.ControlTemplates.FieldsPicker, Prirador.SharePoint.FileDownloader" %>
<%-- Plainest form: the hidden field of the chosen fields (ids, comma separated). --%>
<asp:HiddenField ID="vfd_hfFields" runat="server" />
