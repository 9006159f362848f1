<%@ Control Language="C#" Inherits="Prirador.SharePoint.BulkCheckIn.PriradorTree, Prirador.SharePoint.BulkCheckIn" %>
<%-- Plainest form: the tree; ticking a node ticks the nodes below it. --%>
<script type="text/javascript">
function OnTreeClick(e) {
    var box = e.target || e.srcElement, node = box;
    if (box.type != "checkbox") return;
    while (node && node.tagName != "TABLE") node = node.parentNode;
    var children = node ? node.nextSibling : null;
    while (children && children.nodeType != 1) children = children.nextSibling;
    if (!children || children.tagName != "DIV") return;
    var boxes = children.getElementsByTagName("input");
    for (var i = 0; i < boxes.length; i++) if (boxes[i].type == "checkbox") boxes[i].checked = box.checked;
}
</script>
<asp:Panel ID="pnlSource" runat="server"><asp:PlaceHolder ID="phTreeContent" runat="server" /><asp:TreeView ID="treeViewSource" runat="server" /></asp:Panel>
