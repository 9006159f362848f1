// The user search of the AD User Service web part (WebPartControl), in its plainest form: a client component
// that calls SearchUsersService.asmx/SearchUser as the user types, lists the matches and posts the clicked one back.
Type.registerNamespace("Prirador.SharePoint");

Prirador.SharePoint.ADConfigFeature = function () {
    Prirador.SharePoint.ADConfigFeature.initializeBase(this);
};

Prirador.SharePoint.ADConfigFeature.prototype = {
    initialize: function () {
        Prirador.SharePoint.ADConfigFeature.callBaseMethod(this, "initialize");
        var self = this;
        $addHandler($get(this._InpId), "keyup", function () { self.search(); });
        $addHandler($get(this._BSId), "click", function () { self.search(); });
        $addHandler($get(this._BTVId), "click", function () { self.showTree(); });
        $addHandler($get(this._ContId), "click", function (e) {
            var login = e.target.getAttribute("vuid");
            if (login) { $get(self._HFId).value = login; __doPostBack(self._HFId, ""); }
        });
    },
    search: function () {
        var text = $get(this._InpId).value;
        if (!text) { this.showTree(); return; }
        var settings = Sys.Serialization.JavaScriptSerializer.deserialize(this._SearchSettings);
        var self = this;
        Sys.Net.WebServiceProxy.invoke(settings.WSPath, "SearchUser", false, { searchString: text, wpSettings: this._SearchSettings },
            function (result) { self.show(result ? Sys.Serialization.JavaScriptSerializer.deserialize(result) : [], settings); });
    },
    show: function (users, settings) {
        var cont = $get(this._ContId), logins = [];
        cont.innerHTML = "";
        for (var i = 0; i < users.length; i++) {
            var div = document.createElement("div"), img = document.createElement("img"), a = document.createElement("a");
            img.src = users[i].IsActive ? settings.ActiveUserIcon : settings.InactiveUserIcon;
            a.href = "javascript:void(0);";
            a.setAttribute("vuid", users[i].Login);
            a.appendChild(document.createTextNode(users[i].Name));
            div.appendChild(img);
            div.appendChild(a);
            cont.appendChild(div);
            logins.push(users[i].Login);
        }
        $get(this._HFUsersId).value = logins.join(";");
        cont.style.display = "block";
        $get(this._TVId).style.display = "none";
    },
    showTree: function () {
        $get(this._ContId).style.display = "none";
        $get(this._TVId).style.display = "block";
    }
};

(function (names) {
    for (var i = 0; i < names.length; i++) (function (name) {
        Prirador.SharePoint.ADConfigFeature.prototype["get_" + name] = function () { return this["_" + name]; };
        Prirador.SharePoint.ADConfigFeature.prototype["set_" + name] = function (value) { this["_" + name] = value; };
    })(names[i]);
})(["SearchSettings", "InpId", "TVId", "DLId", "ContId", "HFId", "HFUsersId", "BSId", "BTVId"]);

Prirador.SharePoint.ADConfigFeature.registerClass("Prirador.SharePoint.ADConfigFeature", Sys.Component);
if (typeof (Sys) !== "undefined") Sys.Application.notifyScriptLoaded();
