// The feed stream of the Social Aggregator web part, plainest: a client component that calls
// FeedWebService.LoadFeeds through the page's script service proxy and lists the items, newest first.
Type.registerNamespace("PriradorFeeds");

PriradorFeeds.Manager = function () { PriradorFeeds.Manager.initializeBase(this); };
PriradorFeeds.Manager.prototype = {
    initialize: function () {
        PriradorFeeds.Manager.callBaseMethod(this, "initialize");
        this.load();
    },
    load: function () {
        var self = this, service = eval(this._WebServiceName);
        service.LoadFeeds("1970.1.1.0.0.0", this._DataSources, true, function (result) { self.show(result); });
    },
    show: function (result) {
        var root = $get(this._ClientId), list = root ? root.getElementsByTagName("ul")[0] : null;
        if (!list) return;
        list.innerHTML = "";
        for (var i = 0; i < (result.Items || []).length; i++) list.innerHTML += result.Items[i].Html;
    },
    get_ClientId: function () { return this._ClientId; }, set_ClientId: function (v) { this._ClientId = v; },
    get_WebServiceName: function () { return this._WebServiceName; }, set_WebServiceName: function (v) { this._WebServiceName = v; },
    get_DataSources: function () { return this._DataSources; }, set_DataSources: function (v) { this._DataSources = v; }
};
PriradorFeeds.Manager.registerClass("PriradorFeeds.Manager", Sys.Component);
if (typeof (Sys) !== "undefined") Sys.Application.notifyScriptLoaded();
