// The Calendar's client components, in their plainest working form (one script for every view): the events
// manager asks the data service for the view's events (ASP.NET AJAX proxy of EventsWSFullName) and the view
// lists them, each under its day cell when the view has one, else in the view's event owner.
Type.registerNamespace('PriradorCalendar');
PriradorCalendar.Base = function (element) { PriradorCalendar.Base.initializeBase(this, [element]); };
PriradorCalendar.Base.prototype = {
    initialize: function () { PriradorCalendar.Base.callBaseMethod(this, 'initialize'); if (this.load) this.load(); }
};
PriradorCalendar.Base.registerClass('PriradorCalendar.Base', Sys.Component);
// Every property the server sends is a plain get_/set_ pair.
PriradorCalendar.define = function (name, load) {
    var type = function () { type.initializeBase(this); };
    type.prototype = { load: load };
    type.registerClass(name, PriradorCalendar.Base);
    return type;
};
PriradorCalendar.accessors = function (type, names) {
    for (var i = 0; i < names.length; i++) (function (n) {
        type.prototype['get_' + n] = function () { return this['_' + n]; };
        type.prototype['set_' + n] = function (v) { this['_' + n] = v; };
    })(names[i]);
};
PriradorCalendar.EventsManager = PriradorCalendar.define('PriradorCalendar.EventsManager', function () {
    var self = this, service = eval(this._EventsWSFullName);
    this._views = [];
    service.LoadEvents(this._ViewStartDate, this._ViewEndDate, this._CalendarExtension,
        function (events) { self._events = events; for (var i = 0; i < self._views.length; i++) self._views[i].show(events); },
        function (error) { for (var i = 0; i < self._views.length; i++) self._views[i].fail(error); });
});
PriradorCalendar.EventsManager.prototype.get_Events = function () { return this._events || []; };
PriradorCalendar.EventsManager.prototype.addView = function (view) { this._views.push(view); if (this._events) view.show(this._events); };
PriradorCalendar.viewLoad = function () { if (this._EventsManager) this._EventsManager.addView(this); };
PriradorCalendar.show = function (events) {
    var owner = document.getElementById(this._EventOwnerId) || document.getElementById(this._ClientID + '_EventOwner');
    for (var i = 0; i < events.length; i++) {
        var e = events[i], d = (e.StartDate || '').split('.');
        var cell = d.length > 2 ? document.getElementById(this._ClientID + '_' + parseInt(d[2], 10) + '_' + parseInt(d[1], 10) + '_' + d[0]) : null;
        var div = document.createElement('div');
        div.className = 'vc-event';
        div.appendChild(document.createTextNode(e.Title));
        (cell || owner || document.body).appendChild(div);
    }
};
PriradorCalendar.fail = function (error) {
    var owner = document.getElementById(this._EventOwnerId);
    if (owner) owner.appendChild(document.createTextNode(error.get_message ? error.get_message() : String(error)));
};
var names = ['CalendarView', 'CalendarMonthView', 'CalendarYearView', 'TaskView', 'MultiSourceView', 'CalendarEventBar', 'MultiSourceEventBar',
    'CalendarWeekGrid', 'CalendarMSWeekGrid', 'CalendarYearGrid', 'CalendarTaskGrid', 'CalendarEventBarGrid', 'MultiSourceEventBarGrid'];
for (var i = 0; i < names.length; i++) {
    var view = PriradorCalendar.define('PriradorCalendar.' + names[i], /Grid$/.test(names[i]) ? null : PriradorCalendar.viewLoad);
    view.prototype.show = PriradorCalendar.show;
    view.prototype.fail = PriradorCalendar.fail;
    PriradorCalendar[names[i]] = view;
}
// Every property the server sets on the components.
PriradorCalendar.accessors(PriradorCalendar.Base, ['AddNotRenderedCount','AllowEditHiddenEvents','CalendarExtension','CalendarGrid','ClientID','ClientId','ColsCount','ColumnsPerDay','ContainerId','DayEndHour','DayStartHour','EventBarGrid','EventHeight','EventMapping','EventMoveInterval','EventOwnerId','EventPadding','EventSources','EventTemplate','Events','EventsLoadFailedHandler','EventsLoadedHandler','EventsManager','EventsStartLoadingHandler','EventsWSFullName','GridEndDate','GridRowBorderColor','GridRowBorderStyle','GridRowBorderWidth','GridStartDate','HeaderContainerId','HiddenEventsHolderId','IsDefaultCreateHandler','IsDefaultDeleteHandler','IsDefaultUpdateHandler','MainViewGrid','MaxHeight','MoreEventsText','OR','RefreshTimeout','RowBorderWidth','RowHeight','RowsCount','ScaleType','ScrollContainerId','SelectionDivId','ServerUTCOffset','StrictGridHeight','TaskGrid','TitleContainerId','TitleEventMapping','TitleEventTemplate','UseAdjustedEndDate','VSepBorderWidth','VSepWidth','ViewEndDate','ViewStartDate']);
if (typeof (Sys) !== 'undefined') Sys.Application.notifyScriptLoaded();
