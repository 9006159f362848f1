// Fast search (plainest form): asks the FastSearchService (Controller.ashx) for the text typed and lists
// the hits with boxes; before the post, the ticked hits' ids go into the control's hidden field.
function GetJsonFromFastSearchService(siteUrl, listId) {
    var query = document.getElementById("priradorFastSearchQuery").value;
    if (!query) return;
    var request = new XMLHttpRequest();
    request.open("GET", "/_layouts/15/Prirador.SharePoint.BulkEdit/Controller.ashx?SiteUrl=" + encodeURIComponent(siteUrl)
        + "&ListId=" + encodeURIComponent(listId) + "&SearchQuery=" + encodeURIComponent(query));
    request.onload = function () {
        var target = document.getElementById("priradorFastSearchResults");
        target.innerHTML = "";
        if (!request.responseText) return;
        var items = JSON.parse(request.responseText).priradorResponse.items;
        for (var i = 0; i < items.length; i++) {
            var box = document.createElement("input"), link = document.createElement("a");
            box.type = "checkbox";
            box.value = items[i].uniqueId;
            box.className = "priradorFastSearchHit";
            link.href = items[i].urlItem;
            link.target = "_blank";
            link.textContent = items[i].name;
            target.appendChild(box);
            target.appendChild(link);
            target.appendChild(document.createElement("br"));
        }
    };
    request.send();
}
function DownloadFileFastSearch() {
    var ids = [], boxes = document.querySelectorAll("input.priradorFastSearchHit:checked");
    for (var i = 0; i < boxes.length; i++) ids.push(boxes[i].value);
    var field = window.priradorHiddenFieldId && document.getElementById(priradorHiddenFieldId);
    if (field) field.value = ids.join(",");
}
