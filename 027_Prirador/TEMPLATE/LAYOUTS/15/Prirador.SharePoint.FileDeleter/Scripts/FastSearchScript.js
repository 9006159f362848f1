// Fast search (plainest form): GetJsonFromFastSearchService asks FastSearchService.aspx for the text typed and lists
// the hits with boxes; DownloadFileFastSearch (on Delete) copies the ids of the ticked hits into the control's hidden
// field (priradorHiddenFieldId) before the post.
function GetJsonFromFastSearchService(siteUrl, listId) {
    var query = document.getElementById("priradorFastSearchQuery").value;
    var target = document.getElementById("priradorFastSearchResults");
    if (!query) return;
    var request = new XMLHttpRequest();
    request.open("GET", "/_layouts/15/Prirador.SharePoint.FileDeleter/FastSearchService.aspx?SiteUrl=" + encodeURIComponent(siteUrl)
        + "&ListId=" + encodeURIComponent(listId) + "&SearchQuery=" + encodeURIComponent(query));
    request.onload = function () {
        target.innerHTML = "";
        if (!request.responseText) return;
        var items = JSON.parse(request.responseText).priradorResponse.items;
        for (var i = 0; i < items.length; i++) {
            var box = document.createElement("input"), link = document.createElement("a");
            box.type = "checkbox";
            box.value = items[i].uniqueId;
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
    var results = document.getElementById("priradorFastSearchResults");
    if (!results || typeof priradorHiddenFieldId == "undefined") return;
    var ids = [], boxes = results.getElementsByTagName("input");
    for (var i = 0; i < boxes.length; i++) if (boxes[i].checked) ids.push(boxes[i].value);
    document.getElementById(priradorHiddenFieldId).value = ids.join(",");
}
