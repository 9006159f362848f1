// Related Items (plainest form): the "add new" and edit links open addform.aspx in a dialog; the dialog's
// commitPopup(json) returns the child's fields (while the parent is unsaved) or {} (saved directly); the JSON goes
// into the field's hidden field (hf<field id>) and the field's refresh button (RefreshBtn_<field id>) posts back.
var relManager = {
    open: function (url, refreshId) {
        var hiddenId = refreshId.replace("RefreshBtn_", "hf");
        var done = function (json) {
            var hidden = document.getElementById(hiddenId);
            if (hidden) hidden.value = json && json !== "{}" ? json : "";
            var refresh = document.getElementById(refreshId);
            if (refresh) refresh.click();
        };
        if (window.SP && SP.UI && SP.UI.ModalDialog) {
            SP.UI.ModalDialog.showModalDialog({ url: url, dialogReturnValueCallback: function (result, value) { done(value); } });
        } else {
            var frame = document.createElement("iframe");
            frame.style.width = "640px";
            frame.style.height = "480px";
            frame.commitPopup = function (value) { done(JSON.stringify(value)); frame.parentNode.removeChild(frame); };
            frame.src = url;
            document.body.appendChild(frame);
        }
    },
    // list title, lookup field, parent item id (0 while new), refresh button id; mode 0: parent unsaved (fields come back), 1: saved (child saved with the lookup)
    addItem: function (evt, link, listTitle, fieldName, parentId, refreshId, mode) {
        relManager.open(link.href + "&Mode=" + mode + "&ParentFld=" + encodeURIComponent(fieldName) + "&ParentId=" + parentId, refreshId);
    },
    // a saved child: list title, lookup field, parent id, hidden field id, refresh button id, child id
    editItem: function (evt, link, listTitle, fieldName, parentId, hiddenId, refreshId, itemId) {
        relManager.open(link.href + "&Mode=2&ID=" + itemId + "&ParentFld=" + encodeURIComponent(fieldName) + "&ParentId=" + parentId, refreshId);
    },
    // a pending child of an unsaved parent: list title, lookup field, hidden field id, refresh button id, pending id
    editNewItem: function (evt, link, listTitle, fieldName, hiddenId, refreshId, itemId) {
        relManager.open(link.href + "&Mode=0&ID=" + itemId + "&ParentFld=" + encodeURIComponent(fieldName) + "&ParentId=0", refreshId);
    }
};
