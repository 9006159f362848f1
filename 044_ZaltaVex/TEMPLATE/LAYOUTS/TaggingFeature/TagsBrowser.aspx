<%@ Page Language="C#" Inherits="Prirador.SharePoint.TagsBrowserPage, Prirador.SharePoint.TaggingFeature" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- Plainest form: the master page's two placeholders as panels, the tag's name, the grid of items with the tag, Cancel. --%>
<html><head runat="server"><title>Tag</title></head>
<body><form id="aspnetForm" runat="server">
<asp:Panel ID="PlaceHolderTitleBreadcrumb" runat="server"><span id="spanContainer" runat="server"></span></asp:Panel>
<asp:Panel ID="PlaceHolderMain" runat="server">
  <h2><asp:Label ID="lblTagName" runat="server" /></h2>
  <SharePoint:SPGridView ID="tagInfoGrid" runat="server" />
  <asp:Button ID="btnCancel" runat="server" />
</asp:Panel>
</form></body></html>
