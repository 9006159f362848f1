// The tree's script (plainest form): ticking a node ticks the nodes under it.
function OnTreeClick(e) {
    var box = e.target || e.srcElement;
    if (!box || box.type !== "checkbox") return;
    var table = box;
    while (table && table.tagName !== "TABLE") table = table.parentNode;
    var children = table && table.nextElementSibling;
    if (!children || children.tagName !== "DIV") return;
    var boxes = children.getElementsByTagName("input");
    for (var i = 0; i < boxes.length; i++) if (boxes[i].type === "checkbox") boxes[i].checked = box.checked;
}
