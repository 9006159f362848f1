<%@ Control Language="C#" Inherits="Prirador.SharePoint.BulkEdit.PriradorTreeControl, Prirador.SharePoint.BulkEdit" %>
<%-- Plainest form: the tree the code-behind fills (PriradorTreeViewScript.js ticks a node's children with it). --%>
<asp:Panel ID="pnlSource" runat="server"><asp:PlaceHolder ID="phTreeContent" runat="server"><asp:TreeView ID="treeViewSource" runat="server" /></asp:PlaceHolder></asp:Panel>
