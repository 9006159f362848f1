// Plainest form: PriradorInstallAllScripts(jQueryUrl, jQueryUIUrl, cssFiles, componentId) loads jQuery, then jQuery UI,
// then the theme stylesheets, and marks the extender component (created by the page's script descriptor) as ready.
function PriradorLoadScript(url, done) {
    var script = document.createElement('script');
    script.type = 'text/javascript';
    script.src = url;
    script.onload = done;
    document.getElementsByTagName('head')[0].appendChild(script);
}
function PriradorInstallAllScripts(jQueryUrl, jQueryUIUrl, cssFiles, componentId) {
    var css = cssFiles || [];
    for (var i = 0; i < css.length; i++) {
        var link = document.createElement('link');
        link.rel = 'stylesheet';
        link.href = css[i];
        document.getElementsByTagName('head')[0].appendChild(link);
    }
    var ready = function () { window.PriradorFormExtenderReady = componentId; };
    if (window.jQuery) { ready(); return; }
    PriradorLoadScript(jQueryUrl, function () { PriradorLoadScript(jQueryUIUrl, ready); });
}
