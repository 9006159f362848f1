// Fast search (plainest form): one FastSearch per FastSearchControl. GetJsonFromFastSearchService asks
// FastSearchService.aspx for the text typed and lists the hits with boxes; FileFastSearch copies the ids of
// the ticked hits into the control's hidden field before the post.
function FastSearch(controlId, hiddenFieldId) {
    this.controlId = controlId;
    this.hiddenFieldId = hiddenFieldId;
}
// The third argument (True/False) goes as IsCheckIn.
FastSearch.prototype.GetJsonFromFastSearchService = function (siteUrl, listId, isCheckIn) {
    var query = document.getElementById(this.controlId + "_query").value;
    var target = document.getElementById(this.controlId + "_results");
    if (!query) return;
    var request = new XMLHttpRequest();
    request.open("GET", "/_layouts/Prirador.SharePoint.BulkCheckIn/FastSearchService.aspx?SiteUrl=" + encodeURIComponent(siteUrl)
        + "&ListId=" + encodeURIComponent(listId) + "&SearchQuery=" + encodeURIComponent(query) + "&IsCheckIn=" + isCheckIn);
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
};
FastSearch.prototype.FileFastSearch = function () {
    var ids = [], boxes = document.getElementById(this.controlId + "_results").getElementsByTagName("input");
    for (var i = 0; i < boxes.length; i++) if (boxes[i].checked) ids.push(boxes[i].value);
    document.getElementById(this.hiddenFieldId).value = ids.join(",");
    return true;
};
