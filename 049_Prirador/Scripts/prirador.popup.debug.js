// The Social Aggregator's popup, plainest: shows a tweet or item's HTML in a dialog.
Type.registerNamespace("PriradorFeeds");
PriradorFeeds.Popup = { show: function (html) { var w = window.open("", "_blank", "width=500,height=400"); w.document.write(html); w.document.close(); } };
if (typeof (Sys) !== "undefined") Sys.Application.notifyScriptLoaded();
