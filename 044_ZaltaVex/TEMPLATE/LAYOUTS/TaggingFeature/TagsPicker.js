// Plainest form: Prirador.TagsPicker on the tags text box. As the user types, the last tag (after the divider) is
// sent to the suggestion service; the answers are shown in divContainer, and a click puts one in place of the typed text.
Type.registerNamespace('Prirador');
Prirador.TagsPicker = function (element) { Prirador.TagsPicker.initializeBase(this, [element]); };
Prirador.TagsPicker.prototype = {
    initialize: function () {
        Prirador.TagsPicker.callBaseMethod(this, 'initialize');
        $addHandler(this.get_element(), 'keyup', Function.createDelegate(this, this._onKeyUp));
    },
    _lastTag: function () { var parts = this.get_element().value.split(this._divider || ';'); return parts[parts.length - 1].replace(/^\s+/, ''); },
    _onKeyUp: function () {
        var prefix = this._lastTag(), self = this;
        if (!prefix) { this._show([]); return; }
        Sys.Net.WebServiceProxy.invoke(this._webServicePath, 'GetTags', false,
            { prefixText: prefix, count: this._maxRecords, contextKey: this._contextKey }, function (tags) { self._show(tags); });
    },
    _show: function (tags) {
        var box = this._divContainer, self = this;
        if (!box) return;
        box.innerHTML = tags.length ? '' : (this._noItemsMsg || '');
        for (var i = 0; i < tags.length; i++) (function (tag) {
            var a = document.createElement('a');
            a.href = 'javascript:void(0)';
            a.appendChild(document.createTextNode(tag));
            a.onclick = function () { self._choose(tag); };
            box.appendChild(a);
            box.appendChild(document.createTextNode(' '));
        })(tags[i]);
    },
    _choose: function (tag) {
        var input = this.get_element(), divider = this._divider || ';', parts = input.value.split(divider);
        parts[parts.length - 1] = tag;
        input.value = parts.join(divider) + divider;
        this._show([]);
    }
};
(function (names) {
    for (var i = 0; i < names.length; i++) (function (name) {
        Prirador.TagsPicker.prototype['get_' + name] = function () { return this['_' + name]; };
        Prirador.TagsPicker.prototype['set_' + name] = function (value) { this['_' + name] = value; };
    })(names[i]);
})(['divContainer', 'divider', 'maxRecords', 'webServicePath', 'elementXPath', 'contextKey', 'noItemsMsg']);
Prirador.TagsPicker.registerClass('Prirador.TagsPicker', Sys.UI.Control);
if (typeof (Sys) !== 'undefined') Sys.Application.notifyScriptLoaded();
