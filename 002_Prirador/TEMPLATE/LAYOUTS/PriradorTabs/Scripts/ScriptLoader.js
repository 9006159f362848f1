// Prirador.SharePoint.TabsScriptLoader: adds the theme styles, loads jQuery (unless the page has it)
// and jQuery UI one after another, then tells the tabs component (TabsClientID) to build the tabs.
Type.registerNamespace('Prirador.SharePoint');
Prirador.SharePoint.TabsScriptLoader = function () { Prirador.SharePoint.TabsScriptLoader.initializeBase(this); };
Prirador.SharePoint.TabsScriptLoader.prototype = {
    set_JQPath: function (value) { this._jqPath = value; },
    set_ScriptsPaths: function (value) { this._scriptsPaths = value; },
    set_StylesPaths: function (value) { this._stylesPaths = value; },
    set_TabsClientID: function (value) { this._tabsClientID = value; },
    initialize: function () {
        Prirador.SharePoint.TabsScriptLoader.callBaseMethod(this, 'initialize');
        var head = document.getElementsByTagName('head')[0], tabsClientID = this._tabsClientID;
        for (var i = 0; i < this._stylesPaths.length; i++) {
            var link = document.createElement('link');
            link.rel = 'stylesheet';
            link.href = this._stylesPaths[i];
            head.appendChild(link);
        }
        var paths = (window.jQuery ? [] : [this._jqPath]).concat(this._scriptsPaths);
        var next = function () {
            if (paths.length == 0) { $find(tabsClientID).LoadTabs(); return; }
            var script = document.createElement('script');
            script.src = paths.shift();
            script.onload = next;
            head.appendChild(script);
        };
        next();
    }
};
Prirador.SharePoint.TabsScriptLoader.registerClass('Prirador.SharePoint.TabsScriptLoader', Sys.Component);
