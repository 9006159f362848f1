// Prirador.SharePoint.Tabs: builds one jQuery UI tab a TabSettings entry in the panel TpId, moves the
// web parts each tab names (WPPS ids, page element ids) into it, then removes the splash overlay.
Type.registerNamespace('Prirador.SharePoint');
Prirador.SharePoint.Tabs = function () { Prirador.SharePoint.Tabs.initializeBase(this); };
Prirador.SharePoint.Tabs.prototype = {
    set_WpId: function (v) { this._wpId = v; }, set_PUrl: function (v) { this._pUrl = v; },
    set_Act: function (v) { this._act = v; }, set_TWPF: function (v) { this._twpf = v; },
    set_WPMDM: function (v) { this._wpmdm = v; }, set_FCFM: function (v) { this._fcfm = v; },
    set_TpId: function (v) { this._tpId = v; }, set_Tabs: function (v) { this._tabs = v; },
    set_SDId: function (v) { this._sdId = v; }, set_ILId: function (v) { this._ilId = v; },
    set_CN: function (v) { this._cn = v; },
    LoadTabs: function () {
        var panel = jQuery('#' + this._tpId), list = jQuery('<ul></ul>').appendTo(panel);
        var tabs = this._tabs.slice(0).sort(function (a, b) { return a.Order - b.Order; });
        for (var i = 0; i < tabs.length; i++) {
            var id = this._cn + i;
            list.append(jQuery('<li></li>').append(jQuery('<a></a>').attr('href', '#' + id).text(tabs[i].Name)));
            var body = jQuery('<div></div>').attr('id', id).appendTo(panel);
            var parts = tabs[i].WPPS || [];
            for (var j = 0; j < parts.length; j++) jQuery(document.getElementById(parts[j].Id)).appendTo(body);
        }
        if (this._act) panel.tabs();
        jQuery('#' + this._sdId + ', #' + this._ilId).remove();
    }
};
Prirador.SharePoint.Tabs.registerClass('Prirador.SharePoint.Tabs', Sys.Component);
