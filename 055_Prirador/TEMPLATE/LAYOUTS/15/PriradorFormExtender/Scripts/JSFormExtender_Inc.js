// Plainest form: the client component the user control describes ("Prirador.SharePoint.FormExtender"). It keeps the
// properties the server sends; the server has already hidden the fields and tabs the rules hide.
Type.registerNamespace('Prirador.SharePoint');
Prirador.SharePoint.FormExtender = function () {
    Prirador.SharePoint.FormExtender.initializeBase(this);
};
Prirador.SharePoint.FormExtender.prototype = {
    initialize: function () { Prirador.SharePoint.FormExtender.callBaseMethod(this, 'initialize'); }
};
(function (names) {
    for (var i = 0; i < names.length; i++) (function (name) {
        Prirador.SharePoint.FormExtender.prototype['get_' + name] = function () { return this['_' + name]; };
        Prirador.SharePoint.FormExtender.prototype['set_' + name] = function (value) { this['_' + name] = value; };
    })(names[i]);
})(['TabNames', 'FieldsSettings', 'TooltipIconUrl', 'CloseIconUrl', 'WebServiceUrl', 'DateFormat', 'TSettings', 'HET', 'CName', 'SDP', 'SDID', 'STAB', 'PFTOFV', 'TBC', 'LBC']);
Prirador.SharePoint.FormExtender.registerClass('Prirador.SharePoint.FormExtender', Sys.Component);
if (typeof (Sys) !== 'undefined') Sys.Application.notifyScriptLoaded();
