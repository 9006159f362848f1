<%@ Control Language="C#" Inherits="Prirador.SharePoint.FileDeleter.PriradorTreeControl, Prirador.SharePoint.FileDeleter" %>
<%@ Register TagPrefix="fd" TagName="CamlBuilderControl" Src="~/_controltemplates/15/Prirador.SharePoint.FileDeleter/CamlBuilderControl.ascx" %>
<%@ Register TagPrefix="fd" TagName="FastSearchControl" Src="~/_controltemplates/15/Prirador.SharePoint.FileDeleter/FastSearchControl.ascx" %>
<%-- Plainest form: the licence notice, the view drop-down, the filters, the checkbox tree and the Delete/Cancel buttons. --%>
<script type="text/javascript">
function ConfirmDelete(button) { return confirm('Delete the checked files and folders?'); }
// Ticking a folder ticks what it holds.
function OnTreeClick(evt) {
    var box = evt.target || evt.srcElement;
    if (box.type != 'checkbox') return;
    var table = box;
    while (table && table.tagName != 'TABLE') table = table.parentNode;
    var children = table ? table.nextSibling : null;
    while (children && children.tagName != 'DIV') children = children.nextSibling;
    if (!children) return;
    var boxes = children.getElementsByTagName('input');
    for (var i = 0; i < boxes.length; i++) if (boxes[i].type == 'checkbox') boxes[i].checked = box.checked;
}
</script>
<asp:PlaceHolder ID="phLicense" runat="server" />
<asp:PlaceHolder ID="phTreeContent" runat="server">
  <asp:PlaceHolder ID="phContent" runat="server">
    <asp:Button ID="btnDelete" runat="server" /> <asp:Button ID="btnCancel" runat="server" /><br />
    <asp:Label ID="lblView" runat="server" /> <asp:DropDownList ID="ddlView1" runat="server" AutoPostBack="true" />
    <asp:Button ID="btnCamlQuery" runat="server" /> <asp:Button ID="btnTaxonomy" runat="server" />
    <asp:Panel ID="panelCamlBuilder" runat="server" Visible="false"><fd:CamlBuilderControl ID="camlBuilderControl" runat="server" /></asp:Panel>
    <asp:Panel ID="panelFastSearch" runat="server" Visible="false"><fd:FastSearchControl ID="fastSearchControl" runat="server" /></asp:Panel>
    <asp:Panel ID="panelTaxonomyControl" runat="server" Visible="false" />
    <asp:Panel ID="panelTree" runat="server"><asp:TreeView ID="treeView" runat="server" /></asp:Panel>
    <asp:Button ID="btnDeleteCln" runat="server" /> <asp:Button ID="btnCancelCln" runat="server" />
  </asp:PlaceHolder>
</asp:PlaceHolder>
