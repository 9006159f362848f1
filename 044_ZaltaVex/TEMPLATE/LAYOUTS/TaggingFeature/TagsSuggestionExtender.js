// Plainest form: Prirador.TagSuggestion on the tags text box: the suggestion service's tags that begin with the last
// typed tag are offered in a list under the box (the browser's datalist); choosing one completes the tag.
Type.registerNamespace('Prirador');
Prirador.TagSuggestion = function (element) { Prirador.TagSuggestion.initializeBase(this, [element]); };
Prirador.TagSuggestion.prototype = {
    initialize: function () {
        Prirador.TagSuggestion.callBaseMethod(this, 'initialize');
        var input = this.get_element();
        this._list = document.createElement('datalist');
        this._list.id = input.id + '_suggestions';
        input.parentNode.appendChild(this._list);
        input.setAttribute('list', this._list.id);
        $addHandler(input, 'keyup', Function.createDelegate(this, this._onKeyUp));
    },
    _onKeyUp: function () {
        var input = this.get_element(), divider = this._divider || ';', parts = input.value.split(divider), prefix = parts.pop(), self = this;
        if (!prefix) return;
        Sys.Net.WebServiceProxy.invoke(this._webServicePath, 'GetTags', false,
            { prefixText: prefix, count: this._maxRecords, contextKey: this._contextKey }, function (tags) {
                self._list.innerHTML = '';
                for (var i = 0; i < tags.length; i++) {
                    var option = document.createElement('option');
                    option.value = parts.concat([tags[i]]).join(divider);
                    self._list.appendChild(option);
                }
            });
    }
};
(function (names) {
    for (var i = 0; i < names.length; i++) (function (name) {
        Prirador.TagSuggestion.prototype['get_' + name] = function () { return this['_' + name]; };
        Prirador.TagSuggestion.prototype['set_' + name] = function (value) { this['_' + name] = value; };
    })(names[i]);
})(['divider', 'maxRecords', 'webServicePath', 'contextKey', 'listName', 'displayCount']);
Prirador.TagSuggestion.registerClass('Prirador.TagSuggestion', Sys.UI.Control);
if (typeof (Sys) !== 'undefined') Sys.Application.notifyScriptLoaded();
