// Prirador.SharePoint.ChartScriptLoader: loads jQuery (unless the page has it), then the chart
// scripts one after another, then tells the chart component (ChartClientID) to load its data.
Type.registerNamespace('Prirador.SharePoint');
Prirador.SharePoint.ChartScriptLoader = function () { Prirador.SharePoint.ChartScriptLoader.initializeBase(this); };
Prirador.SharePoint.ChartScriptLoader.prototype = {
    set_JQPath: function (value) { this._jqPath = value; },
    set_ScriptsPaths: function (value) { this._scriptsPaths = value; },
    set_StylesPaths: function (value) { this._stylesPaths = value; },
    set_ChartClientID: function (value) { this._chartClientID = value; },
    set_Sync: function (value) { this._sync = value; },
    initialize: function () {
        Prirador.SharePoint.ChartScriptLoader.callBaseMethod(this, 'initialize');
        var head = document.getElementsByTagName('head')[0], chartClientID = this._chartClientID;
        for (var i = 0; i < this._stylesPaths.length; i++) {
            var link = document.createElement('link');
            link.rel = 'stylesheet';
            link.href = this._stylesPaths[i];
            head.appendChild(link);
        }
        var paths = (window.jQuery ? [] : [this._jqPath]).concat(this._scriptsPaths);
        var next = function () {
            if (paths.length == 0) { $find(chartClientID).LoadChart(); return; }
            var script = document.createElement('script');
            script.src = paths.shift();
            script.onload = next;
            head.appendChild(script);
        };
        next();
    }
};
Prirador.SharePoint.ChartScriptLoader.registerClass('Prirador.SharePoint.ChartScriptLoader', Sys.Component);
