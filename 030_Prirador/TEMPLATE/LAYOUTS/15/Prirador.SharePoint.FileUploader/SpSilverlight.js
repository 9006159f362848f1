// Plainest form of the uploader's host script: createSL(element id, width, height, XAP URL, initParams) puts the
// Silverlight object of the XAP (Prirador.SharePoint.FileUploader.xap) with its initParams into the element.
function createSL(id, width, height, source, initParams) {
    var host = document.getElementById(id);
    if (!host) return;
    host.innerHTML = '<object data="data:application/x-silverlight-2," type="application/x-silverlight-2" width="' + width + '" height="' + height + '">' +
        '<param name="source" value="' + source + '" />' +
        '<param name="initParams" value="' + initParams + '" />' +
        '<param name="windowless" value="true" />' +
        '<a href="http://go.microsoft.com/fwlink/?LinkID=149156">Get Microsoft Silverlight</a></object>';
}
