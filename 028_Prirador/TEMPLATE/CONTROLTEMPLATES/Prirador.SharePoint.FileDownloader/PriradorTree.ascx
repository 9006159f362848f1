<%@ Control Language="C#" Inherits="Prirador.SharePoint.FileDownloader.PriradorTree, Prirador.SharePoint.FileDownloader" %>
<%-- Plainest form: the controls the code-behind names. --%>
<asp:Panel ID="pnlSource" runat="server">
  <asp:PlaceHolder ID="phTreeContent" runat="server" />
  <asp:TreeView ID="treeViewSource" runat="server" ShowCheckBoxes="All" />
</asp:Panel>
