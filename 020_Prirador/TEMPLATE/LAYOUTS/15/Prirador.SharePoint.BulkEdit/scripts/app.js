// Bulk Edit's page script (plainest form): the header box ticks the field boxes, and the log of the
// last run (PriradorEdit.logData, written by BulkEditUI) is listed under the form.
var PriradorEdit = {
    logData: null,
    setCheckboxes: function (checked, ids) {
        for (var i = 1; i < ids.length; i++) { var box = document.getElementById(ids[i]); if (box) box.checked = checked; }
    },
    setHeader: function (ids) {
        var all = true;
        for (var i = 1; i < ids.length; i++) { var box = document.getElementById(ids[i]); if (box && !box.checked) all = false; }
        var header = document.getElementById(ids[0]);
        if (header) header.checked = all;
    },
    showLog: function () {
        var log = PriradorEdit.logData, target = document.getElementById("vsLog");
        if (!log || !target) return;
        var list = document.createElement("ul");
        for (var i = 0; i < log.items.length; i++) {
            var line = document.createElement("li");
            line.textContent = log.listName + " / " + log.items[i].name + ": " + (log.items[i].done ? "updated" : log.items[i].error);
            list.appendChild(line);
        }
        target.appendChild(list);
    }
};
function OnFieldCheckBoxClick(e) { if (window.CheckBoxSelectIDs) PriradorEdit.setHeader(CheckBoxSelectIDs); }
window.addEventListener("load", PriradorEdit.showLog);
