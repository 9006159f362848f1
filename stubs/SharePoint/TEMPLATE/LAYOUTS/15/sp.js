// Stand-in for SharePoint's client script (sp.js, sp.ui.dialog.js): the members the parts' menu items call.
// The selection is the page's checked item boxes (class s4-itm-cbx, value the item id); a dialog opens as the page itself. Not SharePoint.
var SP = window.SP || {};
SP.ClientContext = { get_current: function () { return {}; } };
SP.ListOperation = {
    Selection: {
        getSelectedItems: function () {
            var boxes = document.querySelectorAll('input.s4-itm-cbx:checked'), items = [];
            for (var i = 0; i < boxes.length; i++) items.push({ id: boxes[i].value });
            return items;
        },
        getSelectedList: function () { return window._spPageContextInfo ? _spPageContextInfo.pageListId : ''; }
    }
};
SP.UI = {
    DialogResult: { invalid: -1, cancel: 0, OK: 1 },
    ModalDialog: {
        showModalDialog: function (options) { window.location.href = options.url; },
        RefreshPage: function () { window.location.reload(); }
    }
};
