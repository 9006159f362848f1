// Plainest form of the Gantt's host script: createSL writes the Silverlight object for the XAP into the host element.
function createSL(hostId, width, height, xapUrl, initParams) {
    var host = document.getElementById(hostId);
    if (!host) return;
    var h = /^\d+$/.test(height) ? height + 'px' : height;
    host.innerHTML = '<object data="data:application/x-silverlight-2," type="application/x-silverlight-2" width="' + width + '" height="' + h + '">' +
        '<param name="source" value="' + xapUrl + '" />' +
        '<param name="initParams" value="' + initParams + '" />' +
        '<param name="minRuntimeVersion" value="5.0.61118.0" />' +
        '<param name="autoUpgrade" value="true" />' +
        '<a href="http://go.microsoft.com/fwlink/?LinkID=149156" style="text-decoration:none">Get Microsoft Silverlight</a>' +
        '</object>';
}
