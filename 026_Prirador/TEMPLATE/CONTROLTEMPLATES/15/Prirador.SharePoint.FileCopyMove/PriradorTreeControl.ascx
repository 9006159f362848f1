<%@ Control Language="C#" Inherits="Prirador.SharePoint.FileCopyMove.PriradorTreeControl, Prirador.SharePoint.FileCopyMove" %>
<%@ Register TagPrefix="cm" TagName="CamlBuilderControl" Src="~/_controltemplates/15/Prirador.SharePoint.FileCopyMove/CamlBuilderControl.ascx" %>
<%@ Register TagPrefix="cm" TagName="FastSearchControl" Src="~/_controltemplates/15/Prirador.SharePoint.FileCopyMove/FastSearchControl.ascx" %>
<%-- Plainest form: the source tree with its filters, the destination tree, and the Copy/Move buttons (top and bottom). --%>
<asp:PlaceHolder ID="phLicense" runat="server" />
<asp:PlaceHolder ID="phContent" runat="server">
<div id="errDiv" runat="server" style="color:red"></div>
<asp:Literal ID="litSimpleJS" runat="server" />
<asp:Button ID="btnCopy" runat="server" Text="Copy" /> <asp:Button ID="btnMove" runat="server" Text="Move" /> <asp:Button ID="btnCancel" runat="server" Text="Cancel" /> <asp:Button ID="btnRefresh" runat="server" Text="Refresh" />
<asp:CheckBox ID="cbOverwrite" runat="server" Text="Overwrite" />
<asp:UpdatePanel ID="upTreeContent" runat="server"><ContentTemplate>
<table><tr><td valign="top">
  View <asp:DropDownList ID="ddlView" runat="server" AutoPostBack="true" /> <asp:Button ID="btnSourceListMode" runat="server" />
  <asp:Button ID="btnCamlQuery" runat="server" Text="Filter" /> <asp:Button ID="btnTaxonomy" runat="server" Text="Terms" />
  <asp:Panel ID="panelCamlBuilder" runat="server"><cm:CamlBuilderControl ID="camlBuilderControl" runat="server" /></asp:Panel>
  <asp:Panel ID="panelFastSearch" runat="server"><cm:FastSearchControl ID="fastSearchControl" runat="server" /></asp:Panel>
  <asp:Panel ID="panelTaxonomyControl" runat="server" />
  <asp:Panel ID="panelTree" runat="server"><asp:TreeView ID="treeViewSource" runat="server" ShowCheckBoxes="All" /></asp:Panel>
</td><td valign="top">
  <asp:Panel ID="pnlDest" runat="server">
    <asp:Label ID="lblDestSiteUrl" runat="server" />
    <asp:Panel ID="pnlDestSiteEdit" runat="server"><asp:TextBox ID="tbxDestSiteUrl" runat="server" /></asp:Panel>
    <asp:TreeView ID="treeViewDest" runat="server" />
  </asp:Panel>
</td></tr></table>
</ContentTemplate></asp:UpdatePanel>
<asp:Button ID="btnCopyCln" runat="server" Text="Copy" /> <asp:Button ID="btnMoveCln" runat="server" Text="Move" /> <asp:Button ID="btnCancelCln" runat="server" Text="Cancel" />
</asp:PlaceHolder>
